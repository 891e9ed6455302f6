using SQLite;
using WelretraCommon.Essentials;

namespace WelretraCommon
{
    /// <summary>The local sqlite database (lite.db3 in the app data folder).</summary>
    public static class DBHelper
    {
        public static SQLiteConnection LiteDB { get; private set; }

        public static void InitDBLite()
        {
            LiteDB ??= new SQLiteConnection(Common.DataPath(null, "lite.db3"));
            LiteDB.CreateTable<UploadFile>();
        }
    }

    /// <summary>A downloaded server file and where it is kept locally.</summary>
    public class UploadFile
    {
        [PrimaryKey]
        public string Guid { get; set; }
        public string Path { get; set; }
        public string Type { get; set; }
    }
}
