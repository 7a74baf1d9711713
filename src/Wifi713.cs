/*
 * Wi-Fi helpers. Engine prepares a per-user folder under local application data and returns a
 * WifiEngine713 built with a WindowsWifiPower713 instance and the path of recovery.json in that
 * folder. Inspect writes a text report for each wireless adapter, giving its status, link speed
 * and a ping test of its IPv4 gateway.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
namespace GarsaTor
{
 public static class Wifi713
 {
  public static WifiEngine713 Engine()
  {
   string root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GarsaTor","Wifi713");
   Directory.CreateDirectory(root);
   // Refuses to continue if the folder is a reparse point, such as a junction or symbolic link, so
   // the recovery file is never written through one.
   if((File.GetAttributes(root)&FileAttributes.ReparsePoint)!=0)throw new InvalidOperationException("Небезопасная папка восстановления.");
   return new WifiEngine713(new WindowsWifiPower713(),Path.Combine(root,"recovery.json"));
  }
  public static string Inspect()
  {
   var adapters=NetworkInterface.GetAllNetworkInterfaces().Where(n=>n.NetworkInterfaceType==NetworkInterfaceType.Wireless80211).ToList();
   if(adapters.Count==0)return "Windows не обнаружила Wi-Fi-адаптер. Ethernet не требует настройки Wi-Fi.";
   var lines=new System.Collections.Generic.List<string>();
   foreach(var a in adapters)
   {
    lines.Add(a.Name+" · "+a.Description);lines.Add("Состояние: "+a.OperationalStatus);
    if(a.OperationalStatus==OperationalStatus.Up)
    {
     // Speed is in bits per second; after integer division, 866700000 shows as 866 Мбит/с.
     lines.Add("Скорость соединения адаптера: "+(a.Speed/1000000L)+" Мбит/с (не измерение скорости интернета)");
     var g=a.GetIPProperties().GatewayAddresses.FirstOrDefault(x=>x.Address.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork);
     if(g==null)lines.Add("Шлюз IPv4 не определён.");
     else
     {
      int ok=0;long total=0;
      // Sends five pings with a 700 ms timeout each; an exception counts as a lost reply.
      using(var ping=new Ping())for(int i=0;i<5;i++)try{var r=ping.Send(g.Address,700);if(r.Status==IPStatus.Success){ok++;total+=r.RoundtripTime;}}catch{}
      // The average uses only successful replies: 3 replies totalling 31 ms show as 10 ms through
      // integer division.
      lines.Add("Проверка роутера: ответов "+ok+" / 5"+(ok>0?", средняя задержка "+(total/ok)+" мс":". Роутер может блокировать ping; это не доказывает потерю интернета."));
     }
    }
   }
   lines.Add("Сравните результат рядом с роутером. Подключение 5/6 ГГц полезно при хорошем сигнале; на расстоянии 2,4 ГГц иногда стабильнее.");
   return string.Join("\n",lines);
  }
 }
}
