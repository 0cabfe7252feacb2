// Stand-in for the Dynamics AX Business Connector (Microsoft.Dynamics.BusinessConnectorNet): AX is an ERP host
// program and is not rebuilt. Only the members that AXhelp calls. (skeleton; filled by the AX issue)
using System;
using System.Net;

namespace Microsoft.Dynamics.BusinessConnectorNet
{
    public class Axapta
    {
        public void LogonAs(string user, string domain, NetworkCredential credential, string company, string language, string objectServer, string configuration) { }
        public bool Logoff() { return true; }
        public AxaptaRecord CreateAxaptaRecord(string recordName) { throw new NotImplementedException(); }
        public void TTSBegin() { }
        public void TTSCommit() { }
        public void TTSAbort() { }
    }

    public class AxaptaRecord : IDisposable
    {
        public object Call(string methodName, params object[] paramList) { throw new NotImplementedException(); }
        public void Clear() { }
        public void InitValue() { }
        public bool ValidateWrite() { return true; }
        public void Insert() { }
        public void Update() { }
        public void ExecuteStmt(string statement) { }
        public bool Found { get { return false; } }
        public object get_Field(string fieldName) { return ""; }
        public void set_Field(string fieldName, object value) { }
        public void Dispose() { }
    }
}
