namespace QuaviTec.Server;

using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;

/// <summary>
/// 전체감시 — 접속한 모든 PC의 화면을 하나의 창에 타일로 보여 준다.
/// 타일을 더블클릭하면 그 PC의 개별 원격 뷰어가 열린다.
/// 화면 폭을 5열로 나눠 TileWidth·TileHeight를 계산한다. 두 DependencyProperty는 바인딩의 소스다 — XAML ItemTemplate이
/// {Binding Path=TileWidth, RelativeSource={RelativeSource AncestorType=FullMonitorWindow}}로 참조한다.
/// </summary>
public partial class FullMonitorWindow : Window
{
    public static readonly DependencyProperty TileWidthProperty = DependencyProperty.Register(
        nameof(TileWidth), typeof(double), typeof(FullMonitorWindow),
        new PropertyMetadata(300d));
    public double TileWidth { get => (double)GetValue(TileWidthProperty); set => SetValue(TileWidthProperty, value); }

    public static readonly DependencyProperty TileHeightProperty = DependencyProperty.Register(
        nameof(TileHeight), typeof(double), typeof(FullMonitorWindow),
        new PropertyMetadata(197d));
    public double TileHeight { get => (double)GetValue(TileHeightProperty); set => SetValue(TileHeightProperty, value); }

    private readonly Action<AgentRow> _openViewer;

    public FullMonitorWindow(ObservableCollection<AgentRow> rows, Action<AgentRow> openViewer)
    {
        InitializeComponent();
        _openViewer = openViewer;
        Items.ItemsSource = rows;
        // 초기값은 실제 창 치수가 아니라 화면 전체 폭으로 계산한다.
        const double margin = 60d;   // 좌우 여백 합
        double initialW = Math.Max(160, (SystemParameters.PrimaryScreenWidth - margin) / 5);
        TileWidth = initialW;
        TileHeight = Math.Round(initialW * 9d / 16) + 27;   // 16:9 ImageArea + 캡션바
    }

    /// <summary>Esc → 창 닫기</summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
            Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>타일 더블클릭 → 해당 PC의 개별 뷰어 열기</summary>
    private void Tile_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2 && sender is FrameworkElement fe && fe.DataContext is AgentRow row)
            _openViewer(row);
    }
}
