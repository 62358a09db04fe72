/*
 * Turns lamp snapshots into read-only display states for a window that binds to itself.
 * UpdateLamps rebuilds the observable collection on every call, and each visual state derives its
 * texts, brushes and opacities from its brightness and connection flag.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;

namespace IxnoRen
{
    public sealed record DemoLampSnapshot(
        string Name,
        string Address,
        int Brightness,
        string Mode,
        int ProfileId,
        bool IsConnected,
        string GroupName);

    public partial class DemoWindow : Window
    {
        public ObservableCollection<DemoLampVisualState> Lamps { get; } = new();

        public DemoWindow()
        {
            InitializeComponent();
            DataContext = this;
        }

        public void UpdateLamps(IEnumerable<DemoLampSnapshot> snapshots)
        {
            // Clearing before refilling makes the list match exactly the latest snapshot set;
            // Address and ProfileId are not carried over.
            Lamps.Clear();

            foreach (var snapshot in snapshots)
            {
                // Clamping here keeps the opacity formulas below in range; for example, 150
                // becomes 100 and -5 becomes 0.
                Lamps.Add(new DemoLampVisualState(
                    snapshot.Name,
                    Math.Clamp(snapshot.Brightness, 0, 100),
                    snapshot.Mode,
                    snapshot.IsConnected,
                    snapshot.GroupName));
            }
        }
    }

    public sealed class DemoLampVisualState
    {
        public DemoLampVisualState(string name, int brightness, string mode, bool isConnected, string groupName)
        {
            Name = name;
            Brightness = brightness;
            Mode = mode;
            IsConnected = isConnected;
            GroupName = groupName;
        }

        public string Name { get; }
        public int Brightness { get; }
        public string Mode { get; }
        public bool IsConnected { get; }
        public string GroupName { get; }

        public string BrightnessText => $"{Brightness} %";
        /// <summary>
        /// A mode of Timer in any letter case is shown as Auto; any other mode is shown as given.
        /// </summary>
        public string ModeText => Mode.Equals("Timer", StringComparison.OrdinalIgnoreCase) ? "Modus: Auto" : $"Modus: {Mode}";
        public string GroupText => $"Gruppe: {GroupName}";
        public string ConnectionText => IsConnected ? "VERBUNDEN" : "nicht verbunden";

        public Brush BorderBrush =>
            IsConnected
                ? Brushes.DodgerBlue
                : new SolidColorBrush(Color.FromRgb(61, 67, 77));

        public Brush ConnectionBrush =>
            IsConnected
                ? Brushes.DeepSkyBlue
                : new SolidColorBrush(Color.FromRgb(143, 153, 168));

        /// <summary>
        /// Brightness 50 gives 0.18 + 0.5 × 0.82 = 0.59, and 100 gives 1.0; zero uses a faint 0.04
        /// so the glow is still visible.
        /// </summary>
        public double GlowOpacity => Brightness > 0
            ? 0.18 + (Brightness / 100.0) * 0.82
            : 0.04;

        /// <summary>
        /// Brightness 50 gives 0.05 + 0.3 = 0.35, and 100 gives 0.65; zero hides the cone entirely.
        /// </summary>
        public double ConeOpacity => Brightness > 0
            ? 0.05 + (Brightness / 100.0) * 0.6
            : 0.0;
    }
}
