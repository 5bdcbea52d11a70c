/*
 * Star rating control that makes the base control's protected item refresh callable from outside.
 */
using HandyControl.Controls;

namespace WPFMindControls.Other.RankPop
{
    /// <summary>
    /// 星星评级控件
    /// </summary>
    public class CustomRate : Rate
    {
        public void Update()
        {
            this.UpdateItems();
        }
    }
}
