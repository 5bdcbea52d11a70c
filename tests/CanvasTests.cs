using System;
using System.Windows;
using Business.BusinessModel;
using Infrastucture;
using WPFMindControls.Data;
using WPFMindControls.Layout;
using Xunit;

namespace Tests
{
    /// <summary>
    /// 画布中不依赖 WPF 可视元素的部分：多维标度和图片缓存记录
    /// </summary>
    public class CanvasTests
    {
        [Fact]
        public void MdsPlacesPointsAtTheGivenDistances()
        {
            Point[] source = { new Point(0, 0), new Point(30, 0), new Point(30, 40), new Point(0, 40), new Point(10, 20) };
            int n = source.Length;
            double[,] distances = new double[n, n];
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                    distances[i, j] = (source[i] - source[j]).Length;

            Point[] points = new MDS(distances, 10, 2).layout();

            Assert.Equal(n, points.Length);
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                    Assert.Equal(distances[i, j], (points[i] - points[j]).Length, 6);
        }

        [Fact]
        public void ImageCacheKeepsAndFindsTheNodeImageRecord()
        {
            UserAccount.Account = "guest";
            string code = Guid.NewGuid().ToString("N");
            NodeModel node = new NodeModel();
            node.ContentImageUrl = "http://127.0.0.1/images/" + code + ".png";

            ImageCacheMg cache = ImageCacheMg.GetInstance();
            Assert.False(cache.ImageCacheExsit("http://127.0.0.1/images/" + code + ".png"));
            cache.InsertOrUpdateImageCache(node);

            // 只按文件名匹配，目录和扩展名不同也能找到
            Assert.True(cache.ImageCacheExsit("/other/" + code + ".jpg"));
            Assert.False(cache.ImageCacheExsit("http://127.0.0.1/images/" + Guid.NewGuid().ToString("N") + ".png"));
        }
    }
}
