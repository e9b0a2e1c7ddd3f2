using System.Linq;

namespace DS
{
    public static class PWRevitConst
    {
        /// <summary>
        /// The data source attribute set that holds the mapped drive letter (index 1).
        /// </summary>
        public const string PWRevitGUID = "{6B3E6E0A-4C2D-4F7B-9E43-52D1A8C0F3B1}";
    }

    /// <summary>
    /// The permission files that the host keeps in a central file's backup folder.
    /// </summary>
    public static class PermissionFiles
    {
        public static readonly string[] Names = { "eperm.dat", "dperm.dat", "nperm.dat" };

        public static int MaxFileNameLength
        {
            get { return Names.Max(s => s.Length); }
        }
    }
}
