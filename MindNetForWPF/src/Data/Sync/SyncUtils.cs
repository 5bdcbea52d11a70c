/*
 * Static helpers for sync: a cached device code, a modified-since-upload check, a local timestamp
 * string, and publishing an info message through the shared event aggregator.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

using Business.BusinessModel;
using Business.BusinessModel.Model;
using Infrastucture;
using Infrastucture.EventNames;
using Business.Enum;

namespace MindNetForWPF.Data.Sync
{
    public class SyncUtils
    {
        private static string deviceCode=string.Empty;
        /// <summary>
        /// Takes the physical address of the first network interface as hex text and caches it in a
        /// static field. On any failure, including having no interfaces, it logs and returns empty.
        /// Because an empty cache is retried, the next call queries again.
        /// </summary>
        public static string GetCurrentDeviceCode()
        {
            try
            {
                if (string.IsNullOrEmpty(deviceCode))
                {
                    NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
                    deviceCode = nics.FirstOrDefault().GetPhysicalAddress().ToString();
                }
                return deviceCode;
            }
            catch(Exception e)
            {
                Logger.LogException("获取当前设备号时出错!", e);
                return string.Empty;
            }
        }
        /// <summary>
        /// A map counts as modified when it was edited after its last upload.
        /// </summary>
        public static bool IsFileModifyed(MapModel mapModel)
        {
            if(Common.Utils.CompareDateTime(mapModel.ModifyTime, mapModel.UploadTime) > 0)
            {
                return true;
            }
            return false;
        }

        public static string GetCurrentTimeStamp()
        {
            // Uses local time on a 24-hour clock with whole seconds and no offset.
            string time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            return time;
        }
        public static void TrackLogInfo(string info)
        {
            TrackedMessage msg = new TrackedMessage(info, MessageType.Info, null);
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(msg);
        }
    }
}
