// Stand-ins for the CommServe's native libraries: the global parameters (AppMgrCppSharp), written
// into the CommServe stand-in, and the audit trail (EvExternalCppSharp), which records each audit in
// the CommServe stand-in and logs it.
using System;
using System.Collections.Generic;
using CommServeHost;

namespace AppMgrCppSharp
{
    public class CVGlobalParamCppSharp
    {
        public void set(string name, string value)
        {
            CommServe.Current.globalParams[name] = value;
        }
    }
}

namespace EvExternalCppSharp
{
    public class GuiDefinitions
    {
        public enum GUI_AUDIT_APPNAME
        {
            ADD_CHANGE_ELEMENTS = 1
        }

        public enum GUI_AUDIT_MSGDEFS
        {
            GUI_AUDIT_ANALYTICSREPORT_SERVERREMOVED = 1,
            GUI_AUDIT_ANALYTICSREPORT_SERVERNONEADDED,
            GUI_AUDIT_ANALYTICSREPORT_SERVERCHANGED,
            GUI_AUDIT_ANALYTICSREPORT_USERDEFINEDSERVERADDED
        }
    }

    public class EvMessageContainerCppSharp
    {
        internal int messageId;
        internal List<string> values = new List<string>();

        public void SetMessageID(int id, bool clear)
        {
            messageId = id;
            if (clear)
                values.Clear();
        }

        public void push(string value)
        {
            values.Add(value);
        }
    }

    public class EvGuiAuditCppSharp
    {
        private int operation;
        private int userId;
        private readonly List<string> messages = new List<string>();

        public void setGUIAuditOperation(int operation, int userId)
        {
            this.operation = operation;
            this.userId = userId;
        }

        public void addGUIAuditParam(EvMessageContainerCppSharp container)
        {
            messages.Add($"{(GuiDefinitions.GUI_AUDIT_MSGDEFS)container.messageId}({string.Join(", ", container.values)})");
        }

        public void guiAudit()
        {
            string entry = $"{(GuiDefinitions.GUI_AUDIT_APPNAME)operation} by user {userId}: {string.Join("; ", messages)}";
            CommServe.Current.auditTrail.Add(entry);
            Console.WriteLine("Audit: " + entry);
        }
    }
}
