using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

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
            JObject saved = ConfigHelper.Read<JObject>(ConfigHelper.MachineFile, "UserPreferences", null);
            if (saved != null)
            {
                JsonConvert.PopulateObject(saved.ToString(), this);
            }
        }

        public void Save()
        {
            ConfigHelper.Write(ConfigHelper.MachineFile, "UserPreferences", this);
        }
    }
}
