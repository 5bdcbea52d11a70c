/*
 * Suggests LaTeX commands from the formula panel for the letters at the end of the typed text.
 * AssociaText takes the trailing run of ASCII letters as the word and may first add a vector
 * suggestion. It then matches the word against the command name of each item in the processor's
 * template, symbol, Greek and function collections, in that order. Each result carries the matched
 * command, the item's LaTeX, the word's range in the text and a cursor offset looked up in the
 * processor.
 */
using Business.BusinessModel.Model;
using Business.Model;
using MindNetCommon.FormAndCtrls;
using MindNetForWPF.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace LatexAssociation
{
    /// <summary>
    /// 公式联想：输入的最后一个单词联想出公式面板里的 LaTeX 命令（如 al → \alpha）
    /// </summary>
    public class AssociateManager
    {
        /// <summary>
        /// Created on the first ShareInstance call and reused after that.
        /// </summary>
        private static AssociateManager instance;

        /// <summary>
        /// Captures the letters after a leading backslash, so \alpha gives alpha; LaTeX that does
        /// not start this way never matches.
        /// </summary>
        private static readonly Regex CommandRegex = new Regex(@"^\\([A-Za-z]+)");

        private AssociateManager()
        {
        }

        public static AssociateManager ShareInstance()
        {
            if (instance == null)
            {
                instance = new AssociateManager();
            }
            return instance;
        }

        /// <summary>
        /// 取 text 末尾连续的字母作为关键字，联想出命令名以它开头的公式（关键字至少两个字母，或与命令名相同）。
        /// isVector（节点在“向量”主题下）时，一个字母或两个大写字母另外联想成向量。
        /// 每一项的 TextRange 是关键字在 text 中的范围，movefor 为插入后光标离公式末尾的字符数
        /// </summary>
        public List<Associate> AssociaText(string text, bool isVector)
        {
            List<Associate> result = new List<Associate>();
            if (string.IsNullOrEmpty(text))
            {
                return result;
            }
            int start = text.Length;
            // Walks back over ASCII letters only. For "x+\al" it stops at the backslash, leaving
            // start at 3 and the word "al".
            while (start > 0 && char.IsLetter(text[start - 1]) && text[start - 1] < 128)
            {
                start--;
            }
            string word = text.Substring(start);
            if (word.Length == 0)
            {
                return result;
            }
            if (isVector && (word.Length == 1 || (word.Length == 2 && word.All(char.IsUpper))))
            {
                Associate vector = Associate.NewAssociate();
                vector.keyword = word;
                vector.latex = (word.Length == 1 ? "\\vec{" : "\\overrightarrow{") + word + "}";
                vector.TextRange = new Range(start, word.Length);
                result.Add(vector);
            }
            FormulaDataProcessor processor = FormulaDataProcessor.GetInstance();
            IEnumerable<FormulaItemModel> items = processor.TemplateItemModels.Concat(processor.SymbolItemModels)
                .Concat(processor.GreekItemModels).Concat(processor.FunctionItemModels);
            foreach (FormulaItemModel item in items)
            {
                Match match = CommandRegex.Match(item.Latex ?? "");
                if (!match.Success)
                {
                    continue;
                }
                string command = match.Groups[1].Value;
                // This is a case-sensitive prefix test. A one-letter word must equal the command,
                // so "a" matches only a one-letter command, while "al" matches alpha.
                if (!command.StartsWith(word, StringComparison.Ordinal) || (word.Length < 2 && command.Length != word.Length))
                {
                    continue;
                }
                Associate associate = Associate.NewAssociate();
                // keyword is the full command name, not the typed word. There is no
                // de-duplication, so an item found in several collections is added once per
                // occurrence.
                associate.keyword = command;
                associate.latex = item.Latex;
                associate.TextRange = new Range(start, word.Length);
                // A missing entry leaves movefor at 0. Latex cannot be null here, because a null
                // was matched as an empty string and skipped.
                processor.MoveForInfo.TryGetValue(item.Latex, out int movefor);
                associate.movefor = movefor;
                result.Add(associate);
            }
            return result;
        }
    }
}
