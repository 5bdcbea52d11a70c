/*
 * Plain data record of a mind-map node. It extends MMNodeBase with parent and map identifiers,
 * text, font, colours, sizes, sub-node and side-node identifier lists, nested sub-node records,
 * formulas and links.
 */
using Business.Base;
using Business.BusinessModel.Model;
using Business.Model;
using System.Collections.Generic;

namespace MindNetForWPF.Data.SyncVisualization
{
    public class SyncNodeRecordModel : MMNodeBase
    {
        public string parentIdentifier { get; set; }
        public string mapIdentifier { set; get; }
        public int nodeType { set; get; }
        public bool hideSubNode { set; get; }
        public string nodeString { set; get; }
        public string contentImageURL { set; get; }
        public int alignment { set; get; }
        public List<string> subNodeIdentifiers { set; get; }
        public Dictionary<string, string> font { set; get; }
        public List<double> textColor { set; get; }
        public List<double> borderColor { set; get; }
        public List<double> contentColor { set; get; }
        public List<double> imageSize { set; get; }
        public List<string> contentMapIdentifiers { set; get; }
        public List<string> leftNodeIDs { set; get; }
        public List<string> rightNodeIDs { set; get; }
        public Dictionary<string,int> customContentWidth { set; get; }
        public List<SyncNodeRecordModel> subNodeModels { set; get; }
        public List<FormulaModel> formulaString { get; set; }
        public List<LinkModel> linkModels { set; get; }

        /// <summary>
        /// Only the sub-node, formula and link lists start empty. Every other list and dictionary
        /// stays null until set, so readers must check them first.
        /// </summary>
        public SyncNodeRecordModel()
        {
            subNodeModels = new List<SyncNodeRecordModel>();
            formulaString = new List<FormulaModel>();
            linkModels = new List<LinkModel>();
        }
    }
}
