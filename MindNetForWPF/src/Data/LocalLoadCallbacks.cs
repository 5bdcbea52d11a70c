using Business.BusinessModel;
using System.Windows.Ink;
using System.Windows.Controls;
using System.Windows;

namespace MindNetForWPF.Data
{
    /// <summary>
    /// 用户小保鲜地图成功加载回调
    /// </summary>
    public delegate void LocalLoadSucceedCallback(WorkSpaceModel workSpaceModel);

    /// <summary>
    /// 用户小保鲜地图加载失败回调
    /// </summary>
    public delegate void LocalLoadFailedCallback(WorkSpaceModel workSpaceModel);
}
