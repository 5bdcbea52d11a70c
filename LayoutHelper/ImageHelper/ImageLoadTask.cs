/*
 * Loads one image node's picture in two stages the caller starts. LoadFromLocalDisk decodes the
 * local file on a pool thread. LoadFromRemoteServer then either stops because a local image was
 * found, or downloads ContentImageUrl, decodes it and saves the bytes locally. Results go to the
 * settable callbacks. Local results and early remote failures are posted to the
 * SynchronizationContext captured when each method was called, and WebClient events run on the
 * context WebClient captured. Cancel sets a volatile flag that every callback path checks, and it
 * aborts a running download.
 */
using Business.BusinessModel;
using Common;
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace LayoutHelper.ImageHelper
{
    public enum LoadType
    {
        Local,
        Remote
    }

    public enum RemoteLoadFailedType
    {
        /// <summary>节点没有图片地址</summary>
        UrlIsNull,
        /// <summary>下载或解码失败</summary>
        DownloadFailed,
        /// <summary>本地已读到图片，无需下载（ImageLoader 以空图报成功，不再重复送出同一张图）</summary>
        LocalImageExist
    }

    /// <summary>
    /// 图片加载失败的结果：Lost 图片已丢失（本地没有，也没有地址），Failed 加载失败
    /// </summary>
    public enum FailedType
    {
        Failed,
        Lost
    }

    /// <summary>
    /// 下载进度，percent 为 0 到 100
    /// </summary>
    public delegate void ImageProgress(NodeModel nodeModel, int percent);

    public delegate void ImageLoadSuccessResult(NodeModel nodeModel, BitmapImage bitmapImage);

    public delegate void ImageLoadFaildResult(NodeModel nodeModel, FailedType failedType);

    /// <summary>
    /// 一个图片节点的加载任务：先从本地图片目录读取，再按节点的 ContentImageUrl 下载。
    /// 回调在发起加载的线程（界面线程）上执行；取消后不再回调。
    /// </summary>
    public class ImageLoadTask
    {
        /// <summary>
        /// Volatile because Cancel runs on one thread while other threads read the flag.
        /// </summary>
        private volatile bool cancelled;
        private WebClient webClient;
        /// <summary>
        /// Set only when a local success is delivered. LoadFromRemoteServer must therefore run
        /// after the local result arrives, or it will download even when a local file exists.
        /// </summary>
        private BitmapImage localImage;

        public NodeModel NodeModel { get; set; }

        public ImageProgress ImageProgress { get; set; }

        public Action<NodeModel, BitmapImage, LoadType> SucceedCallback { get; set; }

        public Action<NodeModel> LocalLoadFailedCallback { get; set; }

        public Action<NodeModel, RemoteLoadFailedType> RemoteLoadFailedCallback { get; set; }

        /// <summary>
        /// 在后台读取并解码本地图片文件；没有文件或无法解码时报本地失败
        /// </summary>
        public void LoadFromLocalDisk()
        {
            NodeModel node = NodeModel;
            // Captured before Task.Run, because the pool thread has no context of its own. With a
            // null context, Post runs the callback on the pool thread.
            SynchronizationContext context = SynchronizationContext.Current;
            Task.Run(() =>
            {
                BitmapImage image = null;
                try
                {
                    string file = ImageUtil.GetImageNodeResFile(node.Identifier);
                    // A null path means there is no local file. It is reported as a local failure,
                    // the same as a read or decode error caught below.
                    if (file != null)
                    {
                        image = ReadImage(File.ReadAllBytes(file));
                    }
                }
                catch (Exception)
                {
                    image = null;
                }
                Post(context, () =>
                {
                    if (image != null)
                    {
                        localImage = image;
                        SucceedCallback?.Invoke(node, image, LoadType.Local);
                    }
                    else
                    {
                        LocalLoadFailedCallback?.Invoke(node);
                    }
                });
            });
        }

        /// <summary>
        /// 本地已读到图片时报 LocalImageExist 结束，不再下载；否则下载 ContentImageUrl，解码后存入本地图片目录
        /// </summary>
        public void LoadFromRemoteServer()
        {
            NodeModel node = NodeModel;
            SynchronizationContext context = SynchronizationContext.Current;
            if (localImage != null)
            {
                Post(context, () => RemoteLoadFailedCallback?.Invoke(node, RemoteLoadFailedType.LocalImageExist));
                return;
            }
            if (string.IsNullOrEmpty(node.ContentImageUrl))
            {
                Post(context, () => RemoteLoadFailedCallback?.Invoke(node, RemoteLoadFailedType.UrlIsNull));
                return;
            }
            try
            {
                // WebClient raises its progress and completion events through the context that is
                // current when DownloadDataAsync is called. That is why these handlers call the
                // callbacks directly instead of going through Post.
                webClient = new WebClient();
                webClient.DownloadProgressChanged += (s, e) =>
                {
                    if (!cancelled)
                    {
                        ImageProgress?.Invoke(node, e.ProgressPercentage);
                    }
                };
                webClient.DownloadDataCompleted += (s, e) =>
                {
                    ((WebClient)s).Dispose();
                    // A cancel from this task's flag or from WebClient produces no report at all.
                    if (cancelled || e.Cancelled)
                    {
                        return;
                    }
                    BitmapImage image = null;
                    try
                    {
                        if (e.Error == null)
                        {
                            // The bytes are decoded before they are written, so data that is not
                            // an image is never saved. If the write fails after a good decode, the
                            // result is still DownloadFailed.
                            image = ReadImage(e.Result);
                            File.WriteAllBytes(ImageUtil.CreateImageResPath(node.Identifier), e.Result);
                        }
                    }
                    catch (Exception)
                    {
                        image = null;
                    }
                    if (image != null)
                    {
                        SucceedCallback?.Invoke(node, image, LoadType.Remote);
                    }
                    else
                    {
                        RemoteLoadFailedCallback?.Invoke(node, RemoteLoadFailedType.DownloadFailed);
                    }
                };
                // A malformed URL makes new Uri throw here, and the catch below reports it as
                // DownloadFailed through Post.
                webClient.DownloadDataAsync(new Uri(node.ContentImageUrl));
            }
            catch (Exception)
            {
                Post(context, () => RemoteLoadFailedCallback?.Invoke(node, RemoteLoadFailedType.DownloadFailed));
            }
        }

        /// <summary>
        /// 取消任务：停止下载，之后不再回调
        /// </summary>
        public void Cancel()
        {
            cancelled = true;
            webClient?.CancelAsync();
        }

        /// <summary>
        /// The cancelled check runs when the action is about to run, not when it is posted, so a
        /// Cancel in between suppresses it.
        /// </summary>
        private void Post(SynchronizationContext context, Action action)
        {
            SendOrPostCallback run = _ =>
            {
                if (!cancelled)
                {
                    action();
                }
            };
            if (context != null)
            {
                context.Post(run, null);
            }
            else
            {
                run(null);
            }
        }

        private static BitmapImage ReadImage(byte[] data)
        {
            BitmapImage image = new BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole stream during EndInit, and Freeze makes the image usable from
            // any thread. Together they let a pool-thread decode be handed to the UI thread.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = new MemoryStream(data);
            image.EndInit();
            image.Freeze();
            return image;
        }
    }
}
