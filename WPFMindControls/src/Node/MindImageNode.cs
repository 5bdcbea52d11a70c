/*
 * Draws a mind-map node that shows one picture. The node is sized from the stored image size or
 * from the bitmap, and the user can drag a corner handle to rescale it as an undoable step.
 * Pictures come either from ImageLoader callbacks, which are run on the UI thread, or
 * synchronously from the local resource file. Until then a loading, lost or failed placeholder is
 * drawn. m_imageLoaded tells a real picture from a placeholder, and it decides whether the size is
 * stored, whether the picture is saved and whether a load request is repeated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Business.BusinessModel;
using Business.Enum;
using Business.FileModifyCheck;
using Common;
using DAL;
using LayoutHelper.ImageHelper;
using WPFMindControls.Data;
using WPFMindControls.Map;

namespace WPFMindControls.Node
{
    /// <summary>
    /// 图片节点：显示一张图片，选中时右下角有调整大小的控制点。
    /// 本地图片文件保存未旋转的原图，显示时按 ImgRotateAngle 旋转
    /// </summary>
    public class MindImageNode : MindBaseNode
    {
        /// <summary>
        /// 新图片没有保存大小时，显示的最长边
        /// </summary>
        private const double DefaultImageLength = 300;
        /// <summary>
        /// Smallest width the picture can be dragged down to while resizing.
        /// </summary>
        private const double MinImageLength = 20;
        /// <summary>
        /// Side of the square resize handle, which is centred on the picture's bottom-right corner.
        /// </summary>
        private const double AdornerSize = 8;

        private BitmapImage _contentImage;
        /// <summary>
        /// The ContentImage setter sets this for any non-null value, while placeholder assignments
        /// write _contentImage directly, so the flag stays false for them.
        /// </summary>
        private bool m_imageLoaded;
        private VisualAdorner m_resizeAdorner;
        /// <summary>
        /// StartResize records the drag anchor and starting picture size here. OnResize measures
        /// from them, and EndResize uses the start size as the undo value.
        /// </summary>
        private Point m_resizeStartPoint;
        private Size m_resizeStartSize;
        /// <summary>
        /// Size shown during the drag; it is written to the model only in EndResize.
        /// </summary>
        private Size m_resizingSize;

        public BitmapImage ContentImage
        {
            get { return _contentImage; }
            set
            {
                _contentImage = value;
                m_imageLoaded = value != null;
            }
        }

        /// <summary>
        /// 图片是否在可视区域内（滚动时按需加载）
        /// </summary>
        public bool ImageIsInVisualArea { get; set; }

        /// <summary>
        /// 图片正在加载（本地读取或下载）
        /// </summary>
        public bool IsImageDownloading { get; private set; }

        /// <param name="image">图片；isDefault 时为占位图，真正的图片稍后加载</param>
        public MindImageNode(NodeModel nodeModel, SkinInfo skin, BitmapSource image, bool isDefault) : base(nodeModel, skin)
        {
            // Inset on each side between the content rect and the drawn picture.
            margin = new Point(2, 2);
            _contentImage = ToBitmapImage(image);
            // An image passed with isDefault never counts as loaded, so AdjustImageSize does not
            // store its pixel size.
            m_imageLoaded = !isDefault && _contentImage != null;
            AdjustImageSize();
        }

        /// <summary>
        /// 图片是真实图片（不是占位图）
        /// </summary>
        public bool GetImageLoadedState()
        {
            return m_imageLoaded;
        }

        #region 图片大小
        /// <summary>
        /// 按保存的图片大小计算节点大小；没有保存时按图片像素，最长边不超过 300
        /// </summary>
        public void AdjustImageSize()
        {
            // Width is kept as Key and height as Value; a side of zero or less means no size has
            // been stored yet.
            Size imageSize = new Size(NodeModel.ImageSize.Key, NodeModel.ImageSize.Value);
            if (imageSize.Width <= 0 || imageSize.Height <= 0)
            {
                if (_contentImage == null)
                {
                    // With no bitmap at all the node uses 300×225, and this size is not stored.
                    imageSize = new Size(DefaultImageLength, DefaultImageLength * 0.75);
                }
                else
                {
                    imageSize = new Size(_contentImage.PixelWidth, _contentImage.PixelHeight);
                    // The picture is only ever shrunk. For example, 1200×800 gives a scale of
                    // 300/1200 = 0.25 and a size of 300×200, while 200×100 keeps a scale of 1.
                    double scale = Math.Min(1, DefaultImageLength / Math.Max(imageSize.Width, imageSize.Height));
                    imageSize = new Size((int)(imageSize.Width * scale), (int)(imageSize.Height * scale));
                    // 占位图的大小不写入数据
                    if (m_imageLoaded)
                    {
                        NodeModel.ImageSize = new KeyValuePair<int, int>((int)imageSize.Width, (int)imageSize.Height);
                    }
                }
            }
            // ConfigResizingAdorner reads ContentRect through ImageRect, so it has to run after
            // the content rect is recomputed.
            Size = CalculateTotalSize(imageSize);
            calculateContentRect();
            ConfigResizingAdorner();
        }

        private Rect ImageRect()
        {
            // Shrinks the content rect by the margin on each side; for example, 100×80 becomes
            // 96×76.
            return Rect.Inflate(ContentRect, -margin.X, -margin.Y);
        }
        #endregion

        #region 加载与保存
        private static BitmapImage ToBitmapImage(BitmapSource source)
        {
            if (source == null)
                return null;
            // A BitmapImage is returned unchanged. Any other source is encoded to PNG and decoded
            // again, so callers always receive a BitmapImage.
            if (source is BitmapImage image)
                return image;
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));
            using (MemoryStream stream = new MemoryStream())
            {
                encoder.Save(stream);
                return ReadImage(stream.ToArray());
            }
        }

        private static BitmapImage ReadImage(byte[] data)
        {
            BitmapImage image = new BitmapImage();
            using (MemoryStream stream = new MemoryStream(data))
            {
                image.BeginInit();
                // OnLoad decodes everything during EndInit, so the stream can be disposed right
                // after. Freezing the image lets it be used from other threads.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
            }
            image.Freeze();
            return image;
        }

        /// <summary>
        /// 把图片旋转 angle 度（顺时针为正，90 的倍数）
        /// </summary>
        public BitmapImage RotateImage(BitmapSource source, int angle)
        {
            // A null source gives null, and any multiple of 360, including 0 and -360, returns the
            // picture unrotated.
            if (source == null || angle % 360 == 0)
                return ToBitmapImage(source);
            return ToBitmapImage(new TransformedBitmap(source, new RotateTransform(angle)));
        }

        /// <summary>
        /// 图片加载完成：按保存的角度旋转后显示，大小变化时重新布局
        /// </summary>
        private void ApplyLoadedImage(BitmapImage image)
        {
            // The flag is cleared before the null check, so a null result also ends the loading
            // state.
            IsImageDownloading = false;
            if (image == null)
                return;
            Size oldSize = Size;
            ContentImage = RotateImage(image, NodeModel.ImgRotateAngle);
            AdjustImageSize();
            Render();
            // The map is laid out again only when the node's size changed; otherwise the Render
            // above is enough.
            if (Map != null && oldSize != Size)
            {
                Map.RenderWithFocusNode(this);
            }
        }

        private void ApplyFailedImage(FailedType failedType)
        {
            IsImageDownloading = false;
            // A real picture that is already shown is kept. Because the placeholder is written to
            // _contentImage directly, m_imageLoaded stays false and a later LoadImageAsync
            // retries.
            if (m_imageLoaded)
                return;
            ImageLoader loader = ImageLoader.GetInstance();
            _contentImage = failedType == FailedType.Lost ? loader.GetImageLostBitmap() : loader.GetImageFailedBitmap();
            Render();
        }

        /// <summary>
        /// 从本地图片文件同步读入图片
        /// </summary>
        public void LoadImageWithID()
        {
            if (NodeModel == null || string.IsNullOrEmpty(NodeModel.Identifier))
                return;
            try
            {
                string file = ImageUtil.GetImageNodeResFile(NodeModel.Identifier);
                if (file != null)
                {
                    // The bytes are read in full before decoding, so the file is already closed
                    // when the bitmap is built.
                    ApplyLoadedImage(ReadImage(File.ReadAllBytes(file)));
                }
            }
            catch (Exception ex)
            {
                Infrastucture.Logger.LogWarn("读取图片节点的本地图片出错", ex);
            }
        }

        /// <summary>
        /// 交给 ImageLoader 排队加载（先本地后下载）；reload 时取消正在进行的下载并重新加载
        /// </summary>
        public void LoadImageAsync(bool reload = false)
        {
            // Without reload, a node that already shows a real picture is not requested again.
            if (m_imageLoaded && !reload)
                return;
            ImageLoader loader = ImageLoader.GetInstance();
            if (reload)
            {
                // The earlier request is cancelled before a new one is queued.
                loader.CancelTask(NodeModel);
            }
            // On reload, a real picture stays visible until the new one arrives; only placeholders
            // are swapped for the loading bitmap.
            if (!m_imageLoaded)
            {
                _contentImage = loader.GetImageLoadingBitmap();
                Render();
            }
            RequestImage(null);
        }

        /// <summary>
        /// 确保图片已加载（打印时等待）
        /// </summary>
        public Task LoadImage()
        {
            if (m_imageLoaded)
                return Task.FromResult(true);
            // The task finishes only when one of the loader callbacks in RequestImage reports a
            // result.
            TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>();
            RequestImage(completion);
            return completion.Task;
        }

        /// <summary>
        /// 交给 ImageLoader 加载，结果在界面线程显示；completion 不为空时在结束时给出是否成功
        /// </summary>
        private void RequestImage(TaskCompletionSource<bool> completion)
        {
            IsImageDownloading = true;
            ImageLoader.GetInstance().LoadImage4NodeModel(NodeModel, null, (node, image) =>
            {
                // Dispatcher.Invoke blocks the loader's thread until the node has applied the
                // picture, so the completion below is set only after the update.
                Dispatcher.Invoke(() => ApplyLoadedImage(image));
                // TrySetResult does not throw if the completion has already been set.
                completion?.TrySetResult(image != null);
            }, (node, failedType) =>
            {
                Dispatcher.Invoke(() => ApplyFailedImage(failedType));
                completion?.TrySetResult(false);
            });
        }

        /// <summary>
        /// 把当前图片（未旋转的原图）保存为本地图片文件
        /// </summary>
        public void SaveImage()
        {
            if (!m_imageLoaded || _contentImage == null || NodeModel == null)
                return;
            try
            {
                // The picture is rotated back so the file holds the original orientation; for
                // example, a picture shown at 90 is saved rotated by -90.
                BitmapSource original = NodeModel.ImgRotateAngle == 0 ? _contentImage : RotateImage(_contentImage, -NodeModel.ImgRotateAngle);
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(original));
                string path = ImageUtil.CreateImageResPath(NodeModel.Identifier);
                // FileMode.Create overwrites any existing file at this path.
                using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    encoder.Save(stream);
                }
                // 以 KB 记，与上传队列（ImageUploader）的换算相同，图片信息中显示为“{0} KB”
                NodeModel.ImgStorageSize = (int)(new FileInfo(path).Length / 1024);
            }
            catch (Exception ex)
            {
                Infrastucture.Logger.LogException("保存图片节点的图片出错", ex);
            }
        }
        #endregion

        #region 调整大小
        /// <summary>
        /// 调整大小的控制点只在选中且可编辑时显示
        /// </summary>
        public void ShowAdorner()
        {
            // The handle appears only when the node is on a map, is selected and editing is
            // enabled.
            if (Map == null || !Selected || !Map.IsEditEnable())
                return;
            // The handle is created once per node and reused on later selections.
            if (m_resizeAdorner == null)
            {
                m_resizeAdorner = new VisualAdorner(AdornerRect(), MindMap.VisualButtonBrush);
                m_resizeAdorner.Tag = this;
            }
            ConfigResizingAdorner();
            Map.AddVisual(m_resizeAdorner, true);
        }

        public void HideAdorner()
        {
            Map?.RemoveVisual(m_resizeAdorner);
        }

        private Rect AdornerRect()
        {
            Rect rect = ImageRect();
            // For example, a picture ending at (200,150) gives a handle rect at (196,146) with a
            // size of 8×8.
            return new Rect(rect.Right - AdornerSize / 2, rect.Bottom - AdornerSize / 2, AdornerSize, AdornerSize);
        }

        /// <summary>
        /// 控制点跟随图片右下角
        /// </summary>
        public void ConfigResizingAdorner()
        {
            // Until the handle is first created there is nothing to move.
            if (m_resizeAdorner == null)
                return;
            m_resizeAdorner.Frame = AdornerRect();
            m_resizeAdorner.Render();
        }

        public void ChangeCosur(VisualAdorner adorner)
        {
            if (Map != null && adorner == m_resizeAdorner)
            {
                // The diagonal cursor is set only when the pointer is over this node's own handle.
                Map.Cursor = Cursors.SizeNWSE;
            }
        }

        public void StartResize(Point point, VisualAdorner adorner)
        {
            m_resizeStartPoint = point;
            // The picture size is recorded, not the whole node size, so the drag scales only the
            // picture.
            m_resizeStartSize = ImageRect().Size;
            m_resizingSize = m_resizeStartSize;
        }

        /// <summary>
        /// 按横向拖动距离等比例缩放图片
        /// </summary>
        public void OnResize(Point point)
        {
            // Prevents dividing by zero in the ratio below.
            if (m_resizeStartSize.Width <= 0 || m_resizeStartSize.Height <= 0)
                return;
            double ratio = m_resizeStartSize.Height / m_resizeStartSize.Width;
            // The aspect ratio stays fixed and only horizontal movement counts. For example,
            // starting at 200×100 and dragging 50 to the right gives 250×125, while dragging 250
            // to the left clamps the size to 20×10.
            double width = Math.Max(MinImageLength, m_resizeStartSize.Width + point.X - m_resizeStartPoint.X);
            m_resizingSize = new Size((int)width, (int)(width * ratio));
            Size = CalculateTotalSize(m_resizingSize);
            calculateContentRect();
            ConfigResizingAdorner();
            // The map is laid out again on every move, but nothing is stored until EndResize.
            Map?.RenderWithFocusNode(this);
        }

        /// <summary>
        /// 松开鼠标时保存新的图片大小，可撤销
        /// </summary>
        public void EndResize()
        {
            // Sizes are compared as truncated integers, so a drag that ends where it began, or
            // moves less than a pixel, records nothing.
            KeyValuePair<int, int> oldSize = new KeyValuePair<int, int>((int)m_resizeStartSize.Width, (int)m_resizeStartSize.Height);
            KeyValuePair<int, int> newSize = new KeyValuePair<int, int>((int)m_resizingSize.Width, (int)m_resizingSize.Height);
            if (Map == null || oldSize.Equals(newSize))
                return;
            // The node's state from before the change is handed to the modify-check pool before
            // the undoable action runs.
            var preNodeModel = FileModifyCheckManager.GetInstance().GetPreModifiedNodeModel(NodeModel);
            FileModifyCheckManager.GetInstance().UpdateNodesModifyCheckPool(NodeModel.MapModel, new List<NodeModel> { preNodeModel });
            Map.RunUndoTransection(() =>
            {
                // Both redo (new size) and undo (old size) go through SetImageSize, so undoing
                // also stores the size and lays the map out again.
                Map.MapModel.UndoMG.RunAndRegisterUndoAction(() => SetImageSize(newSize), () => SetImageSize(oldSize));
            }, true, true);
        }

        private void SetImageSize(KeyValuePair<int, int> size)
        {
            NodeModel.ImageSize = size;
            AdjustImageSize();
            SaveData();
            // The file-modify check runs only for SQLite maps.
            if (Map != null && Map.DatabaseType == DatabaseType.SQLite)
            {
                FileModifyCheckManager.GetInstance().CheckFileModifyState(NodeModel.MapModel, Map.DatabaseType, ModifyPriority.Comman);
            }
            Map?.RenderWithFocusNode(this);
        }
        #endregion

        #region 绘制
        public override void Select()
        {
            base.Select();
            Render(false);
            ShowAdorner();
        }

        public override void UnSelect()
        {
            base.UnSelect();
            HideAdorner();
            Render(false);
        }

        public override void Hover()
        {
            base.Hover();
            Render(false);
        }

        public override void UnHover()
        {
            base.UnHover();
            Render(false);
        }

        private void DrawImage(DrawingContext dc)
        {
            Rect rect = ImageRect();
            // Guidelines along the content rect's edges align the drawing to device pixels; the
            // Pop below removes them.
            dc.PushGuidelineSet(GenerateGuidelines(ContentRect.Location, ContentRect.Size));
            // The white fill covers the margin around the picture and is all that shows while
            // _contentImage is null.
            dc.DrawRectangle(Brushes.White, null, ContentRect);
            if (_contentImage != null)
            {
                dc.DrawImage(_contentImage, rect);
            }
            dc.Pop();
        }

        public override void Render(bool renderEditor = true)
        {
            if (DisableRender)
                return;
            using (DrawingContext dc = RenderOpen())
            {
                if (Selected || Horvered)
                {
                    // The selected border is one unit thinner than the hover border, and the pen
                    // width equals the gap.
                    double gap = Selected ? _hoverGap - 1 : _hoverGap;
                    Brush color = Selected ? new SolidColorBrush(Color.FromArgb(130, 100, 130, 240)) : new SolidColorBrush(Color.FromArgb(130, 68, 192, 255));
                    color.Freeze();
                    Rect rect = getBorderRect(gap);
                    dc.DrawRoundedRectangle(Brushes.Transparent, new Pen(color, gap), rect, _BorderRadius, _BorderRadius);
                }
                DrawImage(dc);
            }
            // The handle is repositioned after every redraw, so it follows any change in size.
            ConfigResizingAdorner();
            base.Render(renderEditor);
        }

        public override void RenderInContext(DrawingContext context, bool bShapeShadow = true)
        {
            DrawImage(context);
            base.RenderInContext(context, bShapeShadow);
        }

        public override void SetSkinInfo(SkinInfo skinInfo, PageLayoutType oldPageLayoutType, PageLayoutType newPageLayoutType, SkinChangeMode skinChange)
        {
            // A skin change only stores the skin and passes it to the children; the picture and
            // the node size stay as they are.
            Skin = skinInfo;
            foreach (MindBaseNode child in ChildNodes)
            {
                child.SetSkinInfo(skinInfo, oldPageLayoutType, newPageLayoutType, skinChange);
            }
        }

        /// <summary>
        /// 与文字节点相同：横向布局从右边中点连出，其余布局从底边中点连出
        /// </summary>
        public override Point GetDrawLineStartPoint()
        {
            // Horizontal layouts join lines at the middle of the right edge (start) and the left
            // edge (end); other layouts use the bottom and top centres.
            if (Map != null && Map.MapModel.LayoutType == PageLayoutType.Horizontal)
                return MakePoint(Location.X + Width, Location.Y + Height / 2);
            return MakePoint(Location.X + Width / 2, Location.Y + Height);
        }

        public override Point GetDrawLineEndPoint()
        {
            if (Map != null && Map.MapModel.LayoutType == PageLayoutType.Horizontal)
                return MakePoint(Location.X, Location.Y + Height / 2);
            return MakePoint(Location.X + Width / 2, Location.Y);
        }
        #endregion
    }
}
