/*
 * Holds the main window's size, position and state, loaded from the machine settings when
 * constructed and written back by Save.
 */
using System.Windows;

namespace Business
{
    /// <summary>
    /// 主窗口的大小、位置和状态，存于本机设置
    /// </summary>
    public class UserPreferences
    {
        public double WindowWidth { get; set; }
        public double WindowHeight { get; set; }
        public double WindowLeft { get; set; }
        public double WindowTop { get; set; }
        public WindowState WindowState { get; set; }

        public UserPreferences()
        {
            // When nothing is saved, Populate returns false and the properties stay at 0 and
            // WindowState.Normal.
            ConfigHelper.Populate(ConfigHelper.MachineFile, "UserPreferences", this);
        }

        public void Save()
        {
            ConfigHelper.Write(ConfigHelper.MachineFile, "UserPreferences", this);
        }
    }
}
