/*
 * Lists every known agent from KnownAgentsStore with its MAC, last-seen value and an online
 * marker, and sends a Wake-on-LAN signal for a row when its button is clicked. The online status
 * is a snapshot built from the IDs passed to the constructor and is not refreshed.
 */
using System.Windows;
using System.Windows.Controls;
using QuaviTec.Server.Net;

namespace QuaviTec.Server;

/// <summary>
/// 등록된 슬롯의 MAC 주소 목록 + 온라인 상태. 행의 버튼으로 전원 켜기 신호를 보낸다.
/// </summary>
public partial class WolWindow : Window
{
    public WolWindow(IReadOnlyCollection<string> onlineAgentIds)
    {
        InitializeComponent();
        // The status is computed once here by checking each agent ID against the online set.
        Grid.ItemsSource = KnownAgentsStore.All().Select(a => new Row
        {
            Slot = a.Slot,
            Name = a.Name,
            Mac = a.Mac,
            LastSeen = a.LastSeen,
            Status = onlineAgentIds.Contains(a.AgentId) ? "🟢 켜짐" : "⚪ 꺼짐",
        }).ToList();
    }

    private void Wake_Click(object sender, RoutedEventArgs e)
    {
        // The row comes from the clicked button's DataContext; a click from anything that is not a
        // Row does nothing.
        if (sender is FrameworkElement fe && fe.DataContext is Row row)
        {
            try
            {
                // A failure is shown in a message box instead of escaping the handler.
                WolSender.Wake(row.Mac);
                MessageBox.Show(this, $"슬롯 {row.Slot} ({row.Name}) 에 전원 켜기 신호를 보냈습니다.", "WOL");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "WOL 전송 실패: " + ex.Message, "WOL");
            }
        }
    }

    /// <summary>
    /// An init-only, flat view model for one grid row.
    /// </summary>
    public sealed class Row
    {
        public int Slot { get; init; }
        public string Name { get; init; } = "";
        public string Mac { get; init; } = "";
        public string LastSeen { get; init; } = "";
        public string Status { get; init; } = "";
    }
}
