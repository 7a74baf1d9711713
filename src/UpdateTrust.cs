/*
 * Checks server responses and update packages against an embedded RSA public key. VerifyEnvelope
 * verifies a SHA-256 signature over a base64 payload and returns the payload's JSON. VerifyLease
 * and ReadManifest run envelopes through it and bind the result to this device, the current
 * Challenge, the session token or the unsigned release fields. ReadManifest keeps the signed
 * release data in static fields, which VerifyPackage later compares with a downloaded file's size,
 * hash and version, so ReadManifest must run for the same release first. A WPF dialog submits an
 * email or two-factor code through LicenseClient on a background thread.
 */
namespace GarsaTor {
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.IO;
using System;
using System.Text;
using System.Collections.Generic;

public static class UpdateTrust {
    public static string Challenge = "";
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    public static bool IsDownloadUrl(string value) {
        // The value first goes through ElbeVioEndpoints.MigrateUrl. The result must be an absolute
        // https URL on the fixed host, on the default port, with no user info, and with a path
        // under /downloads/ that ends in .exe.
        Uri u; return Uri.TryCreate(ElbeVioEndpoints.MigrateUrl(value), UriKind.Absolute, out u) && u.Scheme == Uri.UriSchemeHttps && u.Host.Equals("updates.example", StringComparison.OrdinalIgnoreCase) && u.IsDefaultPort && string.IsNullOrEmpty(u.UserInfo) && u.AbsolutePath.StartsWith("/downloads/", StringComparison.Ordinal) && u.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
    }
    public static Dictionary<string,object> VerifyEnvelope(Dictionary<string,object> envelope) {
        try {
            // Missing keys and bad base64 throw inside the try and are rewrapped below, with the
            // original message appended.
            byte[] payload=Convert.FromBase64String(Convert.ToString(envelope["payload"])), signature=Convert.FromBase64String(Convert.ToString(envelope["signature"]));
            // The signature must cover the exact payload bytes with SHA-256; a mismatch throws
            // here and the catch turns it into the general authenticity error.
            using(var rsa=new RSACryptoServiceProvider()) { rsa.ImportParameters(new RSAParameters{Modulus=Convert.FromBase64String("zMEkA5y+czf7QO5M3vgWQxrxk34X+byr+1oCfu58kNMxCGxbZKHz2TeZeP21X3ZF9pAZNoWInYVbztelsyaUp76hgG9rIC19rKWHDh7M1zWHN60d5kJ2xXQmxZvfRfyN2LM/LuwirUdlDoseQUhzT8y/Dry89CndxyAoQtRVza2hBwoeoqk+mfZJEly9p+UjgPviULg0Ym7dPOymy7BYHImAvFL/VuZHpBHMDwIu/n0Klrac0bDdNTdpXEJ3iMuqDpe8QfWrmM5VgQ8cQHNCeBcU+Ep9egfhHJU9hx6OAfyk+XzVkhf9KrfH+X8ltsCeZii/8GLZcm00YzUXkm9EiKqJd7b0EYqTr8dnRmjZi+d3l47tW0vjDXJWA/vhANmCrPku9DMpcXaMmHQv2WwacWsvCq0lSirIsVkbS1NWj38i5VFW7zWj5vlFUph3g30GW4EPVEeCSDS5xE9jqHdUqhnCx21/hzkGjO07xDDrAG1Zpm2hvgHpsVGlI2UNllPf"),Exponent=Convert.FromBase64String("AQAB")}); if(!rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),signature)) throw new InvalidDataException("Неверная подпись сервера."); }
            // Only the signed bytes are parsed, so every field that callers read comes from the
            // verified payload and not from the unsigned envelope.
            return Json.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(payload));
        } catch(Exception ex){ throw new InvalidDataException("Не удалось подтвердить подлинность ответа ElbeVio: "+ex.Message); }
    }
    /// <summary>
    /// Together with leaseSeconds, this is the shared state that LeaseValid reads: time since the
    /// last accepted lease and that lease's length.
    /// </summary>
    static Stopwatch leaseAge=new Stopwatch();
    static int leaseSeconds=0;
    public static Dictionary<string,object> VerifyLease(Dictionary<string,object> response) {
        // Reset first, so that any check failing below leaves LeaseValid false until a new lease
        // passes every check.
        leaseAge.Reset();
        object raw; if(!response.TryGetValue("license_lease",out raw)) throw new InvalidDataException("Сначала установите серверное обновление ElbeVio 7.11: сервер не выдаёт подписанные лицензии.");
        var e=VerifyEnvelope((Dictionary<string,object>)raw); if(Convert.ToString(e["purpose"])!="pulse-license") throw new InvalidDataException("Неверный тип подтверждения.");
        // The expected session is the SHA-256 of LicenseClient.Token's UTF-8 bytes as lowercase
        // hex without dashes, which is the form the signed field must match.
        string session; using(var s=SHA256.Create()) session=BitConverter.ToString(s.ComputeHash(Encoding.UTF8.GetBytes(LicenseClient.Token))).Replace("-","").ToLowerInvariant();
        if(Convert.ToString(e["device"])!=LicenseClient.DeviceHash()||Convert.ToString(e["challenge"])!=Challenge||Convert.ToString(e["session"])!=session) throw new InvalidDataException("Ответ лицензии относится к другому устройству или запросу.");
        // The lease length must be positive and at most 300 seconds. For example, issued 1000 and
        // expires 1240 gives 240, while expires 1000 or 1301 is rejected. Only the difference is
        // checked, not the local clock.
        long a=Convert.ToInt64(e["issued"]), b=Convert.ToInt64(e["expires"]); if(b<=a||b-a>300) throw new InvalidDataException("Некорректный срок подтверждения лицензии.");
        // The lease is timed locally from the moment of verification, so it expires 240 seconds
        // after this line in the example above.
        leaseSeconds=(int)(b-a); leaseAge.Restart(); return (Dictionary<string,object>)e["license"];
    }
    /// <summary>
    /// False before any lease is accepted, because the stopwatch is not running, and false once the
    /// elapsed time reaches leaseSeconds.
    /// </summary>
    public static bool LeaseValid { get { return leaseAge.IsRunning && leaseAge.Elapsed.TotalSeconds < leaseSeconds; } }
    static string manifestHash="", manifestVersion="", manifestUrl=""; static long manifestSize=0;
    public static void ReadManifest(Dictionary<string,object> release) {
        // Clearing the hash first means that a release with no signed manifest leaves
        // VerifyPackage refusing every package.
        manifestHash=""; object raw; if(!release.TryGetValue("signed_manifest",out raw)) return;
        var m=VerifyEnvelope((Dictionary<string,object>)raw); if(Convert.ToString(m["purpose"])!="pulse-release") throw new InvalidDataException("Неверный тип публикации.");
        manifestVersion=Convert.ToString(m["version"]); manifestUrl=Convert.ToString(m["url"]); manifestHash=Convert.ToString(m["sha256"]); manifestSize=Convert.ToInt64(m["size"]);
        // The signed version and hash must equal the unsigned release fields, and the migrated
        // download_url must equal the signed url exactly.
        if(manifestVersion!=Convert.ToString(release["version"])||manifestHash!=Convert.ToString(release["sha256"])||!IsDownloadUrl(manifestUrl)||ElbeVioEndpoints.MigrateUrl(Convert.ToString(release["download_url"]))!=manifestUrl) throw new InvalidDataException("Данные публикации отличаются от подписанного манифеста.");
    }
    public static void VerifyPackage(string file) {
        // The manifest must describe the version that LicenseClient currently reports as the
        // latest.
        if(String.IsNullOrEmpty(manifestHash)||manifestVersion!=LicenseClient.LatestVersion) throw new InvalidDataException("Обновление не подписано ключом владельца ElbeVio.");
        if(!IsDownloadUrl(LicenseClient.UpdateUrl)||new FileInfo(file).Length!=manifestSize) throw new InvalidDataException("Адрес или размер обновления отличается от подписанной публикации.");
        // The file is hashed as a stream and compared as lowercase hex, so a signed sha256 written
        // in uppercase would never match.
        using(var s=SHA256.Create()) using(var f=File.OpenRead(file)) { string h=BitConverter.ToString(s.ComputeHash(f)).Replace("-","").ToLowerInvariant(); if(h!=manifestHash) throw new InvalidDataException("Подпись публикации не соответствует скачанному файлу."); }
        Version current, next;
        // The package version must be strictly greater than the installed version. An equal or unparsable version
        // is refused.
        if(!Version.TryParse(LicenseClient.AppVersion, out current)||!Version.TryParse(manifestVersion, out next)||next<=current) throw new InvalidDataException("Откат на старую версию запрещён.");
    }
}

/// <summary>
/// Modal code-entry dialog. DialogResult becomes true only after the LicenseClient call succeeds;
/// any failure shows the exception message and keeps the window open.
/// </summary>
public sealed class VerifyEmailWindow712 : Window {
    public VerifyEmailWindow712(string email, string password, bool twoFactor=false) {
        PremiumTheme.Apply(this); Title="Подтверждение email · ElbeVio"; Width=510;Height=420;ResizeMode=ResizeMode.NoResize;WindowStartupLocation=WindowStartupLocation.CenterOwner;
        Background=(Brush)new BrushConverter().ConvertFromString("#17151D");Foreground=Brushes.White; var sp=new StackPanel{Margin=new Thickness(32)};Content=sp;
        sp.Children.Add(new TextBlock{Text=twoFactor?"Подтвердите вход":"Подтвердите вашу почту",FontSize=25,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,0,0,14)});
        sp.Children.Add(new TextBlock{Text=twoFactor?"Введите код из приложения-аутентификатора или одноразовый резервный код.":"Код из письма для "+email+". Если письма нет, проверьте спам или запросите новый код.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,20)});
        // Two-factor mode allows up to 80 characters so that longer one-time backup codes fit;
        // email mode allows exactly six.
        var code=new TextBox{MaxLength=twoFactor?80:6,FontSize=25,Height=48,Padding=new Thickness(10,6,10,6)};sp.Children.Add(code);
        var verify=new Button{Content="Подтвердить и войти",Height=42,Margin=new Thickness(0,18,0,8)};sp.Children.Add(verify);
        var resend=new Button{Content="Отправить новый код",Height=36};sp.Children.Add(resend);if(twoFactor)resend.Visibility=System.Windows.Visibility.Collapsed;
        var status=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,14,0,0)};sp.Children.Add(status);
        verify.Click+=async delegate {
            var value=code.Text.Trim();
            // Email codes must be exactly six digits, while two-factor values only need to be six
            // characters or longer.
            if(twoFactor?value.Length<6:!Regex.IsMatch(value,"^[0-9]{6}$")){status.Text="Введите 6 цифр из письма.";return;}
            // Both buttons stay disabled while a request runs, so verify and resend cannot
            // overlap; the finally block re-enables them.
            verify.IsEnabled=resend.IsEnabled=false;status.Text="Проверяем код…";
            // The network call runs on a thread-pool thread so the UI stays responsive; with
            // twoFactor the code is passed to Login, otherwise to VerifyEmail.
            try { await System.Threading.Tasks.Task.Run(delegate(){if(twoFactor)LicenseClient.Login(email,password,value);else LicenseClient.VerifyEmail(email,password,value);});DialogResult=true; }
            catch(Exception ex){status.Text=ex.Message;} finally { verify.IsEnabled=resend.IsEnabled=true; }
        };
        // Only reachable in email mode, since the resend button is collapsed for two-factor.
        resend.Click+=async delegate {
            verify.IsEnabled=resend.IsEnabled=false;status.Text="Отправляем…";
            try { await System.Threading.Tasks.Task.Run(delegate(){LicenseClient.ResendEmail(email,password);});status.Text="Письмо отправлено. Новый код действует 10 минут.";}
            catch(Exception ex){status.Text=ex.Message;} finally { verify.IsEnabled=resend.IsEnabled=true; }
        };
    }
}
}
