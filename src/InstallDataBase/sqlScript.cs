/*
 * Holds the script text that AppendData splits into batches and runs.
 */
namespace InstallDataBase
{
    /// <summary>
    /// 生成sql脚本的信息
    /// </summary>
    public class sqlScript
    {
        internal static string sqlString = "";
    }
}
