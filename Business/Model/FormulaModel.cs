/*
 * Holds a formula's LaTeX and position, plus one shared FormulaExtractor whose text starts empty.
 */
namespace Business.Model
{
    /// <summary>
    /// 节点文本中的公式：LaTeX 及其在文本中的位置
    /// </summary>
    public class FormulaModel
    {
        public string formulaLatex { get; set; }
        public int formulaLocation { get; set; }
    }

    /// <summary>
    /// 导出公式文本时使用的公式内容
    /// </summary>
    public class FormulaExtractor
    {
        /// <summary>
        /// Created once when the class is first used. Every GetInstance call returns this object,
        /// so formulaStr is shared state.
        /// </summary>
        private static readonly FormulaExtractor instance = new FormulaExtractor();

        public static FormulaExtractor GetInstance()
        {
            return instance;
        }

        public string formulaStr { get; set; } = "";
    }
}
