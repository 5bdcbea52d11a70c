using System;
using Business.BusinessModel;
using Infrastucture;
using WPFMindControls.Data;
using Xunit;

namespace Tests
{
    /// <summary>
    /// 画布中不依赖 WPF 可视元素的部分：图片缓存记录
    /// </summary>
    public class CanvasTests
    {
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
