/*
 * Hosts the room settings view and only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace NordaNex.Views
{
    /// <summary>
    /// 房间设置界面
    /// </summary>
    public partial class RoomSettingsControl : UserControl
    {
        public RoomSettingsControl()
        {
            InitializeComponent();
        }
    }
}
