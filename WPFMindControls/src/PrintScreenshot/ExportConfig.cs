namespace WPFMindControls.PrintScreenshot
{
}
