using System;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace CalraDex
{
    internal sealed class AssistantReceipt
    {
        /// <summary>
        /// Schema version of the stored receipt, starting at 1.
        /// </summary>
        public int Schema=1;
        public string ConfigPath="",Workspace="",Executable="",EntryHash="",PreviousEntryHash="",ConnectionId="",Backup="",State="",At="";
    }

    internal sealed class AssistantSetup
    {
        public AssistantReceipt Receipt;
        public string State="unprepared",Message="尚未准备连接",ConfigPath="",ConflictHash="",PreviousWorkspace="";
    }

    /// <summary>
    /// Carries the existing connection's hash and workspace so the caller can show what it would
    /// replace.
    /// </summary>
    internal sealed class AssistantConflict:Exception
    {
        internal readonly string Hash,PreviousWorkspace;
        internal AssistantConflict(string hash,string root):base("已有连接指向另一位置，请核对后再更新。"){Hash=hash;PreviousWorkspace=root;}
    }
}
