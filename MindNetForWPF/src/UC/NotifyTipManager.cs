/*
 * Declares NotifyTipManager, a class with only an empty public constructor, so creating one holds
 * no state and does nothing.
 */
using Business;
using Infrastucture;
using Infrastucture.EventNames;
using Microsoft.Practices.Prism.Events;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace MindNetForWPF.UC
{
    public class NotifyTipManager
    {
        public NotifyTipManager()
        {
        }
    }
}
