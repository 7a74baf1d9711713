/*
 * Sets one power-plan setting, described in the messages as Wi-Fi power saving, to 0 for mains
 * power in the active scheme, and later restores the earlier value from a JSON snapshot file.
 * WindowsWifiPower713 wraps the powrprof calls, and WifiEngine713 works through IWifiPower713.
 * Enable writes the snapshot before changing anything, and Restore deletes it only after the
 * restored value reads back correctly. The file's presence therefore marks an unrestored change,
 * and Enable refuses to run while it exists.
 */
namespace GarsaTor {
using System.Runtime.InteropServices;
using System;
using System.IO;
using System.Web.Script.Serialization;
/// <summary>
/// Written by Enable and read by Restore; Scheme holds the GUID in "D" format.
/// </summary>
public sealed class WifiSnapshot713 { public string Scheme; public uint Value; }

public sealed class WindowsWifiPower713 : IWifiPower713 {
    /// <summary>
    /// Together with setting, this identifies the power setting that every read and write here
    /// targets; both are passed by ref to powrprof.
    /// </summary>
    static Guid group=new Guid("19cbb8fa-5279-450e-9fac-8a3d5fedd0c1");
    static Guid setting=new Guid("12bbebe6-58d6-4636-95bb-3217ef867c1a");
    [DllImport("powrprof.dll")] internal static extern uint PowerGetActiveScheme(IntPtr root,out IntPtr guid);
    [DllImport("kernel32.dll")] internal static extern IntPtr LocalFree(IntPtr value);
    [DllImport("powrprof.dll")] static extern uint PowerReadACValueIndex(IntPtr root,ref Guid scheme,ref Guid subgroup,ref Guid item,out uint value);
    [DllImport("powrprof.dll")] static extern uint PowerWriteACValueIndex(IntPtr root,ref Guid scheme,ref Guid subgroup,ref Guid item,uint value);
    [DllImport("powrprof.dll")] internal static extern uint PowerSetActiveScheme(IntPtr root,ref Guid scheme);
    /// <summary>
    /// Any nonzero powrprof return code becomes an exception carrying that code.
    /// </summary>
    static void Check(uint code){ if(code!=0)throw new InvalidOperationException("Windows не разрешила настройку Wi-Fi или адаптер её не поддерживает. Код: "+code); }
    /// <summary>
    /// The buffer returned by PowerGetActiveScheme is freed in finally, even if marshaling the GUID
    /// throws.
    /// </summary>
    public Guid Current(){ IntPtr p; Check(PowerGetActiveScheme(IntPtr.Zero,out p)); try{return (Guid)Marshal.PtrToStructure(p,typeof(Guid));}finally{LocalFree(p);} }
    public uint Read(Guid scheme){ uint v; Check(PowerReadACValueIndex(IntPtr.Zero,ref scheme,ref group,ref setting,out v)); return v; }
    /// <summary>
    /// Values above 3 are rejected. Only the AC index is written, so battery behaviour is
    /// untouched, and the scheme is reapplied only when it is the active one, so no scheme switch
    /// happens.
    /// </summary>
    public void Write(Guid scheme,uint value){ if(value>3)throw new InvalidOperationException("Недопустимый режим Wi-Fi."); Check(PowerWriteACValueIndex(IntPtr.Zero,ref scheme,ref group,ref setting,value)); if(Current()==scheme) Check(PowerSetActiveScheme(IntPtr.Zero,ref scheme)); }
}

public sealed class WifiEngine713 {
    readonly IWifiPower713 system; readonly string file;
    public WifiEngine713(IWifiPower713 backend,string path){system=backend;file=path;}
    public string Enable(){
        // An existing snapshot means an earlier change was never restored, and overwriting it
        // would lose the original value.
        if(File.Exists(file))throw new InvalidOperationException("Ранее применённый режим уже сохранён. Сначала восстановите его.");
        var scheme=system.Current();var current=system.Read(scheme);
        // A value of 0 is already the target, so nothing is saved or written.
        if(current>3)throw new InvalidOperationException("Неизвестная настройка Windows.");
        if(current==0)return "Для текущей схемы уже установлен максимум производительности Wi-Fi при питании от сети.";
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        // CreateNew fails if the file appeared after the check above, so an existing snapshot is
        // never overwritten.
        using(var fs=new FileStream(file,FileMode.CreateNew,FileAccess.Write,FileShare.None))using(var w=new StreamWriter(fs))w.Write(new JavaScriptSerializer().Serialize(new WifiSnapshot713{Scheme=scheme.ToString("D"),Value=current}));
        // The value is read back after writing; on a mismatch the snapshot stays on disk, so
        // Restore can still revert.
        system.Write(scheme,0);if(system.Read(scheme)!=0)throw new InvalidOperationException("Изменение не подтверждено. Снимок для возврата сохранён.");
        return "Wi-Fi: максимальная производительность в текущей схеме при питании от сети. Режим батареи не изменён. Кнопка восстановления вернёт прежнюю настройку. Это не увеличивает скорость тарифа провайдера.";
    }
    public string Restore(){
        if(!File.Exists(file))return "Сохранённого изменения Wi-Fi нет.";
        // A reparse point is refused instead of being followed.
        if((File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0)throw new InvalidOperationException("Небезопасный файл восстановления.");
        var snapshot=new JavaScriptSerializer().Deserialize<WifiSnapshot713>(File.ReadAllText(file));Guid scheme;
        // The GUID must parse in "D" format and the value must be 0–3 before anything is written.
        if(snapshot==null||!Guid.TryParseExact(snapshot.Scheme,"D",out scheme)||snapshot.Value>3)throw new InvalidOperationException("Снимок Wi-Fi повреждён.");
        system.Write(scheme,snapshot.Value);if(system.Read(scheme)!=snapshot.Value)throw new InvalidOperationException("Windows не подтвердила восстановление. Снимок сохранён.");
        // Deleted only after the read-back matches, so a failed restore can simply be retried.
        File.Delete(file);return "Прежний режим энергосбережения Wi-Fi восстановлен. Текущая схема питания не переключалась.";
    }
}
}
