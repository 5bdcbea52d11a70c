/*
 * Keeps one process-wide queue of node images bound for the cloud, runs it in batches through
 * ImageUploadTask, and saves it per account so it can be resumed after login. UploadImages2Cloud
 * turns nodes into queued models and starts a batch if the pool has room. Each batch's callback
 * requeues or retires failed models, writes successful URLs to the node database and removes its
 * task. That removal drives StartNewUploadingTask to start the next batch. Login events either
 * resume the saved queue or save and clear everything. One lock guards the pending list, the
 * failed list and the task pool, which are shared across threads.
 */
using Business;
using Business.BusinessModel;

using Business.BusinessModel.Repository;

using Common;

using DAL;

using Infrastucture;

using Infrastucture.EventNames;

using MindNetCommon;

using MindNetForWPF.Data.Sync;

using Newtonsoft.Json;

using System;

using System.Collections.Generic;

using System.Collections.ObjectModel;

using System.Collections.Specialized;

using System.Configuration;

using System.Drawing;

using System.Drawing.Imaging;

using System.IO;

using System.Linq;

using System.Threading.Tasks;




namespace MindNetForWPF.Data

{





	public class ImageUploader

	{

        private static ImageUploader instance = null;

        /// <summary>
        /// Blocks repeated resumes of the saved queue until CancelAllTasks resets it.
        /// </summary>
        private bool UploadContinueStarted = false;



        private static readonly string _basePath = Utils.GetRootFolder();





        /// <summary>
        /// Models not yet handed to a task; new ones are inserted at the front, retried ones
        /// appended at the back.
        /// </summary>
        private readonly List<ImageUploadModel> ImageUploadModels = new List<ImageUploadModel>();

        /// <summary>
        /// Models that reached the retry limit or belong to another account; they are saved to
        /// record files but not put back in the pending list here.
        /// </summary>
        private readonly List<ImageUploadModel> FailedImageUploadModels = new List<ImageUploadModel>();

        /// <summary>
        /// Tasks currently running; removing one raises CollectionChanged, which starts the next
        /// batch.
        /// </summary>
        private readonly ObservableCollection<ImageUploadTask> UploadingTaskPool = new ObservableCollection<ImageUploadTask>();



        private readonly long ImageMaxSize;

        /// <summary>
        /// A missing setting gives 0, which sends every failure straight to the failed pool, since
        /// FailedTimes is at least 1 when compared.
        /// </summary>
        private readonly long ImageUploadRetryTimes;

        /// <summary>
        /// At most this many tasks run at once, each taking up to ImageCountPerTask models; with 1
        /// and 3, a fourth queued image waits for a second batch.
        /// </summary>
        private readonly int MaxUploadTaskCount = 1;

        private readonly int ImageCountPerTask = 3;

        /// <summary>
        /// Monitor locks are reentrant, so the nested locks taken by the callback,
        /// GetImageUploadTask and SaveAllImageUploadTask2Local on the same thread do not block each
        /// other.
        /// </summary>
        private readonly object locker = new object();



        private ImageUploader()

        {

            // Hooked before any task is added so that every finished batch can trigger the next
            // one.
            UploadingTaskPool.CollectionChanged += UploadingTaskPool_CollectionChanged;



            // System.Convert.ToInt32 turns a missing setting (null) into 0. ImageMaxSize is a number of
            // megabytes, see ResizeNodeImageIfNeed.
            ImageMaxSize = System.Convert.ToInt32(ConfigurationManager.AppSettings["ImageMaxSize"]);

            ImageUploadRetryTimes = System.Convert.ToInt32(ConfigurationManager.AppSettings["ImageUploadRetryTimes"]);



            // Login and logout both arrive here; GetUserInformation chooses between resuming and
            // cancelling.
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<LoginNotify>().Subscribe(GetUserInformation);

        }





        /// <summary>
        /// Creates the instance on first call, which is when settings are read and the login
        /// subscription is made.
        /// </summary>
        public static ImageUploader GetInstance()

        {

            if (instance == null)

            {

                instance = new ImageUploader();

            }

            return instance;

        }





        public delegate void UploadFinished();

        /// <summary>
        /// Invoked by StartNewUploadingTask when the pool drains and by CancelAllTasks.
        /// </summary>
        public UploadFinished UploadFinishedCallback { get; set; }





        /// <summary>

        /// 在用户登录或退出之后

        /// </summary>

        /// <param name="state"></param>

        private void GetUserInformation(bool state)

        {

            // The event's bool is not consulted; a missing token or an offline flag counts as
            // logged out.
            if (string.IsNullOrEmpty(User.Instance.token) || !User.Instance.isOnline)

            {

                //如果退出登录 或者 没有登录则取消用户之前上传的任务

                CancelAllTasks();

            }

            else

            {

                //如果登录则检查本地是否含有未完成的上传任务

                ContinueUploadImagesRecorded();

            }

        }





        /// <summary>
        /// Saves pending, running and failed models to their account record files before clearing,
        /// so a later login can resume them. Clear raises a Reset change rather than Remove, so the
        /// pool handler starts no new batch here.
        /// </summary>
        public void CancelAllTasks()

        {

            try

            {

                var allImageUploadModels = new List<ImageUploadModel>(); //待上传、正在上传的以及上传失败的节点图片上传模型集合

                allImageUploadModels.AddRange(ImageUploadModels);



                foreach (var imageUploadTask in UploadingTaskPool)

                {

                    allImageUploadModels.AddRange(imageUploadTask.UploadImages);

                }



                allImageUploadModels.AddRange(FailedImageUploadModels);



                SaveAllImageUploadTask2Local();



                ImageUploadModels.Clear();

                FailedImageUploadModels.Clear();

                UploadingTaskPool.Clear(); //这将会触发UploadingTaskPool_CollectionChanged



                // The error status is published only when something was still queued, running or
                // failed at cancel time.
                if (allImageUploadModels.Count > 0)

                {

                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<ImageUploadErrorStatusEvent>().Publish(true);

                }



                UploadFinishedCallback?.Invoke();



                // Reset last so the next login can resume the saved queue.
                UploadContinueStarted = false;

            }

            catch (Exception ex)

            {

                TrackedMessage trackedMessage = new TrackedMessage("取消图片上传任务时出错！", MessageType.Error, ex);

                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackedMessage);

            }

        }









        /// <summary>
        /// Local-file models take precedence over cloud clones, so one batch never mixes the two
        /// kinds.
        /// </summary>
        private ImageUploadTask GetImageUploadTask()

        {

            if (ImageUploadModels.Count == 0)

            {

                return null;

            }



            lock (locker)

            {

                // If models are queued but none has a path or a source URL, a task with an empty
                // list and the default type is still returned.
                var imageUploadTask = new ImageUploadTask();

                int count = 0;



                var images2Local = ImageUploadModels.FindAll(i => !string.IsNullOrEmpty(i.ImagePath));



                if (images2Local.Count > 0)

                {

                    imageUploadTask.ImageUploadType = ImageUploadType.UploadFromLocal;



                    // The step expression decrements then increments, so i stays 0. Each pass
                    // takes the first remaining item, and Remove shifts the rest down. The loop
                    // ends when the list empties or the batch holds ImageCountPerTask items.
                    // Example: five local models give a batch of the first three and leave two
                    // queued.
                    for (int i = 0; i < images2Local.Count; i--, i++)

                    {

                        var image = images2Local[i];

                        imageUploadTask.UploadImages.Add(image);

                        images2Local.Remove(image);

                        ImageUploadModels.Remove(image);



                        if ((++count) >= ImageCountPerTask)

                        {

                            break;

                        }

                    }

                }

                else

                {

                    var images2Cloud = ImageUploadModels.FindAll(i => !string.IsNullOrEmpty(i.SrcImageUrl));



                    if (images2Cloud.Count > 0)

                    {

                        imageUploadTask.ImageUploadType = ImageUploadType.CloneInCloud;



                        // Same front-first taking as the local branch; used only when no queued
                        // model has a local path.
                        for (int i = 0; i < images2Cloud.Count; i--, i++)

                        {

                            var image = images2Cloud[i];

                            imageUploadTask.UploadImages.Add(image);

                            images2Cloud.Remove(image);

                            ImageUploadModels.Remove(image);



                            if ((++count) >= ImageCountPerTask)

                            {

                                break;

                            }

                        }

                    }

                }



                imageUploadTask.ImageUploadCallback = (successImages, failedImages) =>

                {

                lock (locker)

                {

                    if (failedImages != null && failedImages.Count > 0)

                    {

                        UpdateErrorInfo(failedImages);



                        // Counts were just incremented. With a limit of 3, a model failing a third
                        // time has FailedTimes 3 and goes to the failed pool, while one at 1 or 2
                        // rejoins the end of the queue.
                        var images2Retry = failedImages.FindAll(p => p.FailedTimes < ImageUploadRetryTimes);

                        var failedImageCopies = failedImages.FindAll(p => p.FailedTimes >= ImageUploadRetryTimes);

                        ImageUploadModels.AddRange(images2Retry);

                        FailedImageUploadModels.AddRange(failedImageCopies);

                    }



                    if (successImages != null && successImages.Count > 0)

                    {

                        UpdateImageUploadInfo(successImages);

                    }

                    // Must come last: Remove raises CollectionChanged, which runs
                    // StartNewUploadingTask on this thread while the lock is still held.
                    UploadingTaskPool.Remove(imageUploadTask);

                }

                };



                return imageUploadTask;

            }

        }





        /// <summary>
        /// Runs from the pool's Remove event inside a task callback. It fills the pool up to
        /// MaxUploadTaskCount, publishes the waiting and failed counts, signals completion when
        /// nothing is running, and saves the queue.
        /// </summary>
        private void StartNewUploadingTask()

        {

            // Counts queued plus in-flight models before new batches start; moving models into a
            // new task leaves this sum unchanged.
            int waitingCount = ImageUploadModels.Count;





            foreach (var imageUploadTask in UploadingTaskPool)

            {

                waitingCount += imageUploadTask.UploadImages.Count;

            }



            while (UploadingTaskPool.Count < MaxUploadTaskCount)

            {

                var imageUploadTask = GetImageUploadTask();



                if (imageUploadTask == null)

                {

                    break;

                }



                UploadingTaskPool.Add(imageUploadTask);

                imageUploadTask.StartUpload();

            }



            var imageUploadDic = new Dictionary<string, int>();

            imageUploadDic.Add("waiting", waitingCount);

            imageUploadDic.Add("failed", FailedImageUploadModels.Count);

            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<ImageUploadingStatusEvent>().Publish(imageUploadDic);



            // An empty pool after the fill loop means GetImageUploadTask returned null at once, so
            // the queue was empty.
            if (UploadingTaskPool.Count == 0)

            {

                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<ImageUploadSuccessStatusEvent>().Publish(imageUploadDic); //提示将任务动画停止

                UploadFinishedCallback?.Invoke();

            }



            SaveAllImageUploadTask2Local();

        }







        private void UploadingTaskPool_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)

        {

            // Only removal matters; Add and the Reset raised by Clear are ignored.
            if (e.Action == NotifyCollectionChangedAction.Remove)

            {

                //当从上传任务池中删除一个元素时

                StartNewUploadingTask();

            }

        }





        /// <summary>
        /// Models owned by another account go to the failed pool and are removed from the list
        /// passed in, which is changed in place. The rest update matching nodes and are saved to
        /// SQLite.
        /// </summary>
        private void UpdateImageUploadInfo(List<ImageUploadModel> imageUploadModels)

        {

            if (imageUploadModels == null)

            {

                return;

            }



            string currentUserAccount = UserAccount.Account;



            var otherUserImageUploadModels = imageUploadModels.FindAll(p => !p.UserAccount.Equals(currentUserAccount)); //逻辑上除了游客账号外不应该存在其它用户账号



            if (otherUserImageUploadModels.Count > 0)

            {

                FailedImageUploadModels.AddRange(otherUserImageUploadModels); //将其他用户登录之前的失败的上传任务统一放在失败池中

            }



            imageUploadModels.RemoveAll(p => !p.UserAccount.Equals(currentUserAccount)); //从当前登录用户上传结果集中去掉其它用户



            if (imageUploadModels.Count == 0)

            {

                return;

            }







            var nodeIds = new List<string>();

            var nodeRepository = new NodeRepository(DatabaseType.SQLite);



            foreach (var imageUpload in imageUploadModels)

            {

                nodeIds.Add(imageUpload.Identifier);

            }



            // Only nodes loaded in rendering workspaces are searched; a node not open in any of
            // them is not updated here.
            var workSpaceModels = FileSyncManager.GetInstance().GetRenderingWorkspaces();

            var nodeModels = new List<NodeModel>();



            foreach (var workSpaceModel in workSpaceModels)

            {

                var mapModels = workSpaceModel.rootFileModel?.GetAllMapModel();

                if (mapModels == null)

                {

                    continue;

                }

                foreach (var mapModel in mapModels)

                {

                    nodeModels.AddRange(mapModel.GetNodeModels());

                }

            }





            var matchedNodeModels = nodeModels.FindAll(p => nodeIds.Contains(p.Identifier));

            var changedNodeModels = new List<NodeModel>();



            foreach (var nodeModel in matchedNodeModels)

            {

                // If several models share an identifier, the first one's URL is used.
                var imageUpload = imageUploadModels.Find(p => p.Identifier.Equals(nodeModel.Identifier));

                if (imageUpload != null)

                {

                    nodeModel.ContentImageUrl = imageUpload.ImagrUrl; //设置图片的url

                    nodeModel.NodeImageUploaded = true; //已上传成功

                    changedNodeModels.Add(nodeModel);

                }

            }



            if (changedNodeModels.Any())

            {

                nodeRepository.SaveToDatabase(changedNodeModels); //修改图片链接地址相关信息

            }



        }





        /// <summary>
        /// Called before the callback splits failures, so the retry test sees the new count.
        /// </summary>
        private void UpdateErrorInfo(List<ImageUploadModel> imageUploadModels)

        {

            foreach (var p in imageUploadModels)

            {

                p.FailedTimes++;

            }

        }







        /// <summary>

        /// 上传节点图片至云端，通过Task开始异步执行上传任务

        /// </summary>

        /// <param name="nodeModels">节点集合</param>

        /// <param name="isForce">是否强制上传（例如经过缩放截取之后的图片） true:强制更新 false:不强制更新</param>

        public void UploadImages2Cloud(List<NodeModel> nodeModels, bool isForce = false)

        {

            string currentUserAccount = UserAccount.Account;



            // A node not yet uploaded that has a local resource file queues a file upload. An
            // uploaded node whose URL lacks the current account name queues a cloud clone. A node
            // queued again replaces its pending entry at the front.
            if (nodeModels == null || nodeModels.Count == 0)

            {

                return;

            }



            // When not forced, the nodes are reloaded from SQLite by identifier, so stored flags
            // and URLs decide; forced calls use the caller's nodes as given.
            var target = nodeModels;



            //查出修改过图片属性但未更新的数据集合

            if (!isForce)

            {

                var t = new List<string>();

                foreach (var nodeModel in nodeModels)

                {

                    t.Add(nodeModel.Identifier);

                }



                var nodeRepository = new NodeRepository(DatabaseType.SQLite);

                target = nodeRepository.GetListByIdList(t);

            }



            lock (locker)

            {

                foreach (var nodeModel in target)

                {

                    int rotateAngle = nodeModel.ImgRotateAngle;

                    if (!nodeModel.NodeImageUploaded)

                    {

                        var filePath = ImageUtil.GetImageNodeResFile(nodeModel.Identifier);



                        FileInfo fileInfo = null;

                        if (!string.IsNullOrEmpty(filePath))

                        {

                            fileInfo = new FileInfo(filePath);

                        }



                        if (fileInfo != null)

                        {

                            // Only the pending list is searched; a model for the same node in a
                            // running batch or the failed pool is not replaced.
                            var p = ImageUploadModels.FirstOrDefault(m => m.Identifier.Equals(nodeModel.Identifier));

                            if (p != null)

                            {

                                ImageUploadModels.Remove(p);

                            }



                            long size = fileInfo.Length;

                            // Integer division to kilobytes: a 1,536-byte file records 1, and a
                            // file under 1,024 bytes records 0.
                            size = size / 1024;



                            string imageSizeStr = Business.Base.MMNodeBaseUtils.KeyValuePairToSize(nodeModel.ImageSize);//图片渲染大小



                            p = new ImageUploadModel(nodeModel.Identifier, filePath, imageSizeStr, (int)size, rotateAngle, currentUserAccount);

                            ImageUploadModels.Insert(0, p);

                        }

                    }

                    else

                    {

                        var imgUrl = nodeModel.ContentImageUrl;

                        // A URL containing the account name is left alone; any other non-empty URL
                        // is queued for cloning under the current account.
                        if (!string.IsNullOrEmpty(imgUrl) && !imgUrl.Contains(currentUserAccount))

                        {

                            var p = ImageUploadModels.FirstOrDefault(m => m.Identifier.Equals(nodeModel.Identifier));

                            if (p != null)

                            {

                                ImageUploadModels.Remove(p);

                            }



                            p = new ImageUploadModel(nodeModel.Identifier, imgUrl, rotateAngle, currentUserAccount);

                            ImageUploadModels.Insert(0, p);

                        }

                    }



                }

            }



            lock (locker)

            {

            // With nothing queued, the record file is still rewritten to match the lists before
            // returning.
            if (ImageUploadModels.Count == 0)

            {

                SaveAllImageUploadTask2Local();

                return;

            }





            //广播上传状态发生改变

            var imageUploadDic = new Dictionary<string, int>();

            // Failed is reported as 0 here whatever the failed pool holds.
            imageUploadDic.Add("waiting", ImageUploadModels.Count);

            imageUploadDic.Add("failed", 0);

            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<ImageUploadingStatusEvent>().Publish(imageUploadDic);



            // Starts at most one batch directly; later batches come from each finished task
            // removing itself.
            if (UploadingTaskPool.Count < MaxUploadTaskCount)

            {

                var imageUploadTask = GetImageUploadTask();



                if (imageUploadTask != null)

                {

                    UploadingTaskPool.Add(imageUploadTask);

                    imageUploadTask.StartUpload();

                }

            }

            }





            SaveAllImageUploadTask2Local();

        }





        /// <summary>
        /// Guest and an empty account share the root-level file; any other account gets a
        /// subfolder, so account "a1" maps to _basePath + "a1\imageUploadRecord.txt".
        /// </summary>
        private string GetImageUploadRecordPath(string userAccount = null)

        {

            string recordFilePath = string.Empty;



            string recordFileName = "imageUploadRecord.txt";



            // A null or empty argument falls back to the current account before trimming.
            if (string.IsNullOrEmpty(userAccount))

            {

                userAccount = UserAccount.Account;

            }

            userAccount = userAccount?.Trim();



            if (!string.IsNullOrEmpty(userAccount))

            {

                if (userAccount == "guest")

                {

                    recordFilePath = _basePath + recordFileName;

                }

                else

                {

                    recordFilePath = _basePath + userAccount + "\\" + recordFileName;

                }

            }

            else

            {

                recordFilePath = _basePath + recordFileName;

            }



            return recordFilePath;

        }





        /// <summary>
        /// Writes one JSON file per owning account for all pending, running and failed models, then
        /// drops other accounts' models from the pending and failed lists. With nothing left, an
        /// empty JSON array overwrites the current account's file, so its old record is not
        /// resumed.
        /// </summary>
        public void SaveAllImageUploadTask2Local()

        {

            lock (locker)

            {

            try

            {

                string currentUserAccount = UserAccount.Account;





                var allImageUploadModels = new List<ImageUploadModel>(); //待上传、正在上传的以及上传失败的节点图片上传模型集合

                allImageUploadModels.AddRange(ImageUploadModels);



                foreach (var imageUploadTask in UploadingTaskPool)

                {

                    allImageUploadModels.AddRange(imageUploadTask.UploadImages);

                }



                allImageUploadModels.AddRange(FailedImageUploadModels);





                if (allImageUploadModels.Count == 0)

                {

                    string json = JsonConvert.SerializeObject(allImageUploadModels);



                    string recordFilePath = GetImageUploadRecordPath(currentUserAccount); //保存在当前账号下

                    System.IO.File.WriteAllText(recordFilePath, json);

                }

                else

                {

                    // An account with no models left gets no write, so its earlier file stays as
                    // it was.
                    var imageUploadModelGroups = allImageUploadModels.GroupBy(p => p.UserAccount);



                    foreach (var imageUploadModelGroup in imageUploadModelGroups)

                    {

                        var account = imageUploadModelGroup.Key;

                        var images = new List<ImageUploadModel>();

                        images.AddRange(imageUploadModelGroup);



                        if (images.Count > 0)

                        {

                            string json = JsonConvert.SerializeObject(images);



                            //保存在所属账号下

                            string recordFilePath = GetImageUploadRecordPath(account);

                            System.IO.File.WriteAllText(recordFilePath, json);

                        }



                    }

                }



                //从节点池中删除不属于当前登录账号的节点

                lock (locker)

                {

                    // Models inside running tasks are left alone; only the pending and failed
                    // lists are pruned.
                    ImageUploadModels.RemoveAll(p => !p.UserAccount.Equals(currentUserAccount));

                    FailedImageUploadModels.RemoveAll(p => !p.UserAccount.Equals(currentUserAccount));

                }

            }

            catch (Exception ex)

            {

                TrackedMessage trackedMessage = new TrackedMessage("保存待保存节点图片信息至本地时出错！", MessageType.Error, ex);

                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackedMessage);

            }

            }

        }





        /// <summary>
        /// Resumes the current account's record file once per login on a thread-pool task. It loads
        /// the recorded nodes from SQLite and hands them to UploadImages2Cloud, which decides
        /// afresh what still needs uploading.
        /// </summary>
        public void ContinueUploadImagesRecorded()

        {

            if (UploadContinueStarted)

            {

                return;

            }

            UploadContinueStarted = true;



            string currentUserAccount = UserAccount.Account;



            Task.Run(() =>

            {

                string recordFilePath = GetImageUploadRecordPath(currentUserAccount);

                if (string.IsNullOrEmpty(recordFilePath))

                {

                    return;

                }



                try

                {

                    string content = string.Empty;



                    // With no file there is nothing to resume, and UploadContinueStarted stays
                    // true until CancelAllTasks.
                    if (!File.Exists(recordFilePath))

                    {

                        return;

                    }



                    using (StreamReader sr = new StreamReader(recordFilePath))

                    {

                        content = sr.ReadToEnd();

                    }



                    if (!string.IsNullOrEmpty(content))

                    {

                        var imageUploadModels = JsonConvert.DeserializeObject<List<ImageUploadModel>>(content);



                        if (imageUploadModels != null && imageUploadModels.Count > 0)

                        {

                            var nodeIds = new List<string>();

                            foreach (var imageUploadRecord in imageUploadModels)

                            {

                                // Only the identifiers are used further; UploadImages2Cloud builds
                                // fresh models, so stored sizes, URLs and failure counts are not
                                // carried over.
                                imageUploadRecord.UserAccount = currentUserAccount;

                                nodeIds.Add(imageUploadRecord.Identifier);

                            }



                            var nodeRepository = new NodeRepository(DatabaseType.SQLite);

                            var nodeModels = nodeRepository.GetListByIdList(nodeIds);



                            //匹配节点并将未上传的节点添加到上传集合中

                            UploadImages2Cloud(nodeModels);

                        }

                    }

                }

                catch (IOException ex)

                {

                    // Only IOException is caught here; other exceptions are not handled inside the
                    // task.
                    TrackedMessage trackedMessage = new TrackedMessage("读取本地待保存节点图片信息时出错！", MessageType.Error, ex);

                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackedMessage);

                }

            });

        }



        /// <summary>

        /// 调整节点图片大小，在上传之前

        /// </summary>

        /// <param name="fileInfo"></param>

        /// <param name="imagePath"></param>

        private void ResizeNodeImageIfNeed(FileInfo fileInfo, string imagePath)

        {

            // ImageMaxSize is in megabytes. With 2 the limit is 2,097,152 bytes, and a
            // 4,194,304-byte file gets quality 50. With 0, every non-empty file is compressed at
            // quality 0.
            long imageMaxSizeLimit = 1024 * 1024 * ImageMaxSize; //转换为byte

            if (fileInfo.Length > imageMaxSizeLimit)

            {

                long quality = imageMaxSizeLimit * 100 / fileInfo.Length; //压缩比例

                byte[] compressBytes;

                // The Bitmap is disposed before the write, so the source file is no longer held
                // open when it is overwritten.
                using (Bitmap bitmap = new Bitmap(imagePath))

                {

                    compressBytes = CompressImage(bitmap, quality);

                }



                try

                {

                    File.WriteAllBytes(imagePath, compressBytes);

                }

                catch (Exception ex)

                {

                    TrackedMessage trackedMessage = new TrackedMessage("上传图片前压缩图片后覆盖本地图片时出错", MessageType.Error, ex);

                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackedMessage);

                }



            }

        }



        /// <summary>

        /// 高质量压缩Bitmap

        /// </summary>

        /// <param name="bitmap"></param>

        /// <param name="quality"></param>

        /// <returns></returns>

        private byte[] CompressImage(Bitmap bitmap, long quality)

        {

            try

            {

                // Encodes a copy as JPEG at the given quality whatever the source format, and
                // returns the bytes.
                using (var sourceBitmap = new Bitmap(bitmap))

                {



                    using (var ms = new MemoryStream())

                    {

                        EncoderParameter myEncoderParameter = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);



                        ImageCodecInfo myImageCodecInfo = ImageCodecInfo.GetImageEncoders().FirstOrDefault(o => o.FormatID == ImageFormat.Jpeg.Guid);



                        EncoderParameters myEncoderParameters = new EncoderParameters(1);

                        myEncoderParameters.Param[0] = myEncoderParameter;

                        sourceBitmap.Save(ms, myImageCodecInfo, myEncoderParameters);



                        return ms.ToArray();

                    }



                }



            }

            catch (Exception ex)

            {

                TrackedMessage trackedMessage = new TrackedMessage("压缩Bitmap时出错！", MessageType.Error, ex);

                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(trackedMessage);



                // On failure, the error is published and null is returned to the caller.
                return null;

            }

        }



    }

}
