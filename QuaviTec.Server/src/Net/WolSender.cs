using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace QuaviTec.Server.Net;

/// <summary>Wake-on-LAN — 매직 패킷(0xFF 6개 + MAC 16번)을 설정의 WOL 주소·포트로 UDP 로 보낸다.</summary>
public static class WolSender
{
    public static void Wake(string mac)
    {
        if (!PhysicalAddress.TryParse(mac.Trim(), out var pa) || pa.GetAddressBytes() is not { Length: 6 } bytes)
            throw new FormatException($"MAC 주소가 올바르지 않습니다: '{mac}'");
        var packet = new byte[6 + 16 * 6];
        packet.AsSpan(0, 6).Fill(0xFF);
        for (var i = 1; i <= 16; i++) bytes.CopyTo(packet, i * 6);
        var cfg = ServerConfig.Load();
        using var udp = new UdpClient { EnableBroadcast = true };
        udp.Send(packet, packet.Length, new IPEndPoint(IPAddress.Parse(cfg.WolAddress), cfg.WolPort));
    }
}
