using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Garretor.Avision;

namespace OldControl
{
    /// <summary>
    /// 复选框
    /// </summary>
    public class CCheckBox : CheckBox
    {
    }
}

namespace VisionControls
{
    /// <summary>
    /// A drop-down of a job's outputs as links "step name.output name", with the type of the chosen one.
    /// </summary>
    public class LinkControls : ComboBox
    {
        private readonly Dictionary<string, DataType> D_link = new Dictionary<string, DataType>();

        public DataType DataType
        {
            get { return D_link.TryGetValue(Text, out DataType type) ? type : DataType.HImage; }
        }

        /// <summary>
        /// Lists the outputs of the job's steps other than owner.
        /// </summary>
        public void Fill(Cthread job, ToolBase owner)
        {
            D_link.Clear();
            Items.Clear();
            foreach (ToolBase tool in job.L_tool.Where(tool => tool != owner))
                foreach (var output in tool.D_outPut)
                {
                    D_link[tool.toolName + "." + output.Key] = (DataType)System.Enum.Parse(typeof(DataType), output.Value.Item1);
                    Items.Add(tool.toolName + "." + output.Key);
                }
        }
    }
}
