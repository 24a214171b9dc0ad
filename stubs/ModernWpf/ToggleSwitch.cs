// Stand-in del paquete ModernWpfUI (no servido por el registro de paquetes aquí): solo el ToggleSwitch
// que usa el asistente. Un ToggleButton cuyo IsOn es su estado marcado.
using System.Windows.Controls.Primitives;

namespace ModernWpf.Controls
{
    public class ToggleSwitch : ToggleButton
    {
        public bool IsOn
        {
            get => IsChecked == true;
            set => IsChecked = value;
        }
    }
}
