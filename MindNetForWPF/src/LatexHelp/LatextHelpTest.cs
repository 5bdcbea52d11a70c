/*
 * Console checks for the two help loaders. They print every group entry and the entries of one
 * subtype, then call the lookups with negative and oversized IDs and discard those results.
 */
using System;
using System.Collections.Generic;


namespace MindNetForWPF.LatexHelp
{
    class LatextHelpTest
    {
        static public void Test()
        {
            TestLatexHelpGroup();
            TestLetexHelp();
        }
        static public void TestLatexHelpGroup()
        {
            List<LatexHelpMainItem> mainList = LatexHelpGroup.ShareInstance().getItems();
            int nID = 0;
            // Each group is dumped with its position in the list as its label.
            foreach (LatexHelpMainItem mainListItem in mainList) mainListItem.Dump(String.Format("{0}", nID++));

            long nM;

            nM = 1;
            var mainItem = LatexHelpGroup.ShareInstance().getItem(nM);
            mainItem.Dump("Test");
            
            nM = -1;
            mainItem = LatexHelpGroup.ShareInstance().getItem(nM);
            
            long nS;
            
            nS = 102;
            var item = LatexHelpGroup.ShareInstance().getSubItem(1, nS);
            Console.WriteLine("{0}", item);

            nM = -1;
            nS = 102;
            item = LatexHelpGroup.ShareInstance().getSubItem(nM, nS);

            nM = 1;
            nS = 102000000;
            item = LatexHelpGroup.ShareInstance().getSubItem(nM, nS);
        }
        static public void TestLetexHelp()
        {
            long nSubType = 100;
            List<LetexHelpItem> items = LetexHelp.ShareInstance().getItems(nSubType);
            int nID = 0;
            foreach (LetexHelpItem item in items)
                Console.WriteLine("\t{0}:{1}", nID++, item);

            // getItems keeps only entries whose SubType equals the argument exactly, so a value
            // that no entry has gives an empty list.
            nSubType = 100000258285;
            items = LetexHelp.ShareInstance().getItems(nSubType);
        }
    }
}
