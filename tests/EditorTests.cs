/*
 * Checks that attribute edits on the settings page reach the editor through the manager's
 * AttributeChanged callback exactly once each, and that copying a newly selected node's attributes
 * into the page sends nothing.
 */
using System.Collections.Generic;
using FormulaCommons;
using Xunit;

public class EditorTests
{
    [Fact]
    public void SettingsPageEditsReachTheEditorOnce()
    {
        var manager = CustomAttributeManager.ShareInstance();
        var sent = new List<AttributeChangeType>();
        var page = new CustomAttribute();
        manager.CustomAttribute = page;
        // Records only the change type of each callback, so the final assert checks both the count
        // and the order.
        manager.AttributeChanged = (a, t) => sent.Add(t);
        try
        {
            // 选中了别的节点：页面把新属性复制到自己手里的那份，不发送
            manager.CustomAttribute = new CustomAttribute { FontSize = 12 };
            page.UpdateData(manager.CustomAttribute);
            Assert.Empty(sent);
            page.ForegroundColor = "#FFFF0000";
            CustomAttribute.SelectedBackground = "#FF00FF00";
            manager.SendBackgroundColor();
            Assert.Equal(new List<AttributeChangeType> { AttributeChangeType.TextForeground, AttributeChangeType.TextBackground }, sent);
        }
        finally
        {
            manager.AttributeChanged = null;
        }
    }
}
