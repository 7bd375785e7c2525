using TLibs;

namespace QueueServer
{
    /// <summary>Server-wide settings of the table API.</summary>
    public static class TMaintenanceController
    {
        /// <summary>The APP_CONN_SERVER setting: words such as EnableImportData switch server features on.</summary>
        public static string AppConnServer => TApp.AppSettingValue("APP_CONN_SERVER", string.Empty);

        /// <summary>A transaction number the server hands out itself; none, so 0 and the table makes it.</summary>
        public static int NewTran(string actInfo, bool id, bool isNo, TConnection conn, out uint Id, out string resultMessage)
        {
            Id = 0;
            resultMessage = string.Empty;
            return 0;
        }
    }

    /// <summary>The users' action log, action_history.</summary>
    public static class UserLogController
    {
        public const byte ACT_DELETE = (byte)SqlTranType.Delete;

        public static void InsertUserLog(TConnection conn, uint userId, byte userType, byte actForm, byte action, string info)
            => conn.CommitAction(userId, userType, actForm, action, info);
    }
}
