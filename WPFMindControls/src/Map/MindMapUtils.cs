/*
 * Exports a map model to a .mindnet archive. The dialog overload asks for a target path, then
 * calls the path overload with a callback. That overload reports status 1 at start and status 2
 * with a success flag at the end. The path overload works on a background task: it resets a temp
 * directory, writes the model's export entity as JSON, exports the map's images, then zips the
 * directory to the chosen path. The callback marshals each status onto the UI dispatcher to show
 * or close a notice, publish export events and optionally open the finished file.
 */
using Business.BusinessModel;
using Business.BusinessModel.Extension;
using Infrastucture;
using Business.Export;
using MindNetCommon;
using Microsoft.Practices.Prism.Events;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Threading.Tasks;
using Infrastucture.EventNames;
using System.Windows;

namespace WPFMindControls.Map
{
    public class MindMapUtils
    {
        public static void ExportFile(MapModel mapModel, InfoTipDele_New ShowNoticeInfo = null, bool bOpenFinish =true)
        {
            // A null model returns before any dialog is shown.
            if (mapModel == null)
                return;
            System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog();
            saveFileDialog.Filter = "幂宝文件(*.mindnet)|*.mindnet";
            saveFileDialog.FilterIndex = 2;
            // The suggested file name comes from the model itself.
            saveFileDialog.FileName = mapModel.ExportFileName(".mindnet");
            saveFileDialog.RestoreDirectory = true;
            if (saveFileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;
            string filePath = saveFileDialog.FileName;
            // The callback closure captures notice: status 1 sets it and status 2 closes it.
            System.Windows.Window notice = null;
            MindMapUtils.ExportFile(filePath, mapModel, new Action<int, bool>((nStatus,bRe)=> { 
            // Status 2 can arrive from the background task or the image callback, so all UI work
            // is invoked on the application dispatcher.
            Application.Current.Dispatcher.Invoke(new Action(() => {
                          
                if (nStatus == 1)
                {
                    if (ShowNoticeInfo != null)
                        notice = ShowNoticeInfo("", "正在导出成mindnet文件，请稍后…");
                    // The path overload always reports status 1 with true, so the exporting event
                    // is published whenever the export starts.
                    if (bRe)
                        EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<ExportingFileEvent>().Publish(bRe);
                }
                else if (nStatus == 2)
                {
                    if (notice != null)
                    {
                        notice.Close();
                        notice = null;
                    }
                            if(bRe)
                                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<ExportFileSuccessEvent>().Publish(bRe);
                            else
                                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<ExportFileErrorEvent>().Publish(bRe);
                    // The file is opened only when the caller asked for it and the export
                    // succeeded.
                    if (bOpenFinish && bRe)
                        Common.Utils.OpenFile(filePath);
                   
                }            
            }));
            }), bOpenFinish);          
        }
       

        public static void ExportFile(string filePath, MapModel mapModel, Action<int, bool> Render = null, bool bOpenFinish = true)
        {
            // Status 1 is reported synchronously on the calling thread before the background task
            // starts.
            if (Render != null)
                Render(1, true);
            Task.Run(() =>
            {
                try
                {
                    // The shared temp directory is deleted and recreated on each export, so files
                    // from an earlier export are not included in the archive.
                    string rootPath = ZipPath.tempFilePath;
                    if (Directory.Exists(rootPath))
                    {
                        Directory.Delete(rootPath, true);
                    }
                    if (!Directory.Exists(rootPath))
                    {
                        Directory.CreateDirectory(rootPath);
                    }
                    MMMapExportModel mainEntity = mapModel.ToExportEntity();
                    string fileName = Path.GetFileNameWithoutExtension(filePath);
                    // The export entity is named after the target file without its extension; for
                    // example, Plan.mindnet gives Plan.
                    mainEntity.name = fileName;
                    string jsonContent = JsonConvert.SerializeObject(mainEntity);
                    // The archive layout is a json file plus an image folder inside the temp root.
                    string jsonPath = rootPath + "\\json";
                    string imgPath = rootPath + "\\image";
                    Directory.CreateDirectory(imgPath);
                    using (StreamWriter sw = File.CreateText(jsonPath))
                    {
                        sw.WriteLine(jsonContent);
                        sw.Close();
                    }
                    // Zipping and the success status happen in the image-export completion
                    // callback, so the archive is built only after the images are written.
                    ImgExportProcessor.GetInstance().ExportImgForMapModel(mapModel, imgPath, new ImgExportProcessor.ImgExportFinished(() =>
                    {
                        ZipHelper.GetInstance().ZipFileFromDirectory(rootPath, filePath, 1);
                        if(Render!=null)
                            Render(2, true);
                    }));
                }
                catch (Exception e)
                {
                    // On failure, an error message is published and status 2 with false is
                    // reported, so the notice closes and the error event fires.
                    TrackedMessage message = new TrackedMessage("文件导出时出错！", MessageType.Error, e);
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                    if (Render != null)
                        Render(2, false);
                }
            });
        }
    }
}
