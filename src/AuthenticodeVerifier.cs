using System;
using System.Runtime.InteropServices;

namespace GarsaTor
{
    /// <summary>
    /// Checks a file's Authenticode signature and its certificate chain with WinVerifyTrust.
    /// Callers pin the publisher subject and thumbprint themselves.
    /// </summary>
    public static class AuthenticodeVerifier
    {
        static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        const uint UiNone = 2, RevokeWholeChain = 1, ChoiceFile = 1, StateVerify = 1, StateClose = 2, RevocationCheckChain = 0x40;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct FileInfo { public uint cbStruct; public string pcwszFilePath; public IntPtr hFile; public IntPtr pgKnownSubject; }

        [StructLayout(LayoutKind.Sequential)]
        struct TrustData { public uint cbStruct; public IntPtr pPolicyCallbackData, pSIPClientData; public uint dwUIChoice, fdwRevocationChecks, dwUnionChoice; public IntPtr pFile; public uint dwStateAction; public IntPtr hWVTStateData, pwszURLReference; public uint dwProvFlags, dwUIContext; public IntPtr pSignatureSettings; }

        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
        static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref TrustData data);

        /// <summary>
        /// True only when WinVerifyTrust returns 0: the signature matches the file and the chain
        /// reaches a trusted root with revocation checked along the chain. A missing, unsigned or
        /// altered file gives false.
        /// </summary>
        public static bool IsTrusted(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path)) return false;
            IntPtr file = IntPtr.Zero;
            var data = new TrustData { cbStruct = (uint)Marshal.SizeOf(typeof(TrustData)), dwUIChoice = UiNone, fdwRevocationChecks = RevokeWholeChain, dwUnionChoice = ChoiceFile, dwStateAction = StateVerify, dwProvFlags = RevocationCheckChain };
            try
            {
                file = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FileInfo)));
                Marshal.StructureToPtr(new FileInfo { cbStruct = (uint)Marshal.SizeOf(typeof(FileInfo)), pcwszFilePath = System.IO.Path.GetFullPath(path) }, file, false);
                data.pFile = file;
                int result = WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data);
                // The verification state is released whatever the result was.
                data.dwStateAction = StateClose; WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data);
                return result == 0;
            }
            finally { if (file != IntPtr.Zero) { Marshal.DestroyStructure(file, typeof(FileInfo)); Marshal.FreeHGlobal(file); } }
        }
    }
}
