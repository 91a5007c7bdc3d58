using System;
using System.Collections;
using System.Data;
using veldania.med.vbecs.Common;

namespace veldania.med.vbecs.DAL.HL7.OpenLibrary
{
    /// <summary>
    /// The message log: outbound messages waiting for a sender.
    /// </summary>
    public static class HL7MessageLog
    {
        /// <summary>
        /// A one-row table whose columns are the parameters of dbo.spHL7InsertMessageLog. The
        /// message type and control ID are MSH-9 and MSH-10 of the message.
        /// </summary>
        public static DataTable GetMessageDataForMessageLogInsert(string message, MessageStatus messageStatus, HL7Interface hl7Interface, UpdateFunction updateFunction)
        {
            var msh = message.Split('\r')[0].Split(hl7Interface.FieldSeparator);
            var dataTable = new DataTable("MessageLog")
            {
                Columns =
                {
                    {"MessageControlId", typeof(string)},
                    {"MessageType", typeof(string)},
                    {"MessageText", typeof(string)},
                    {"InterfaceName", typeof(string)},
                    {"MessageStatusCode", typeof(int)},
                    {"LastUpdateFunctionId", typeof(int)}
                }
            };
            dataTable.Rows.Add(msh[9], msh[8], message, hl7Interface.InterfaceName, (int)messageStatus, (int)updateFunction);
            return dataTable;
        }

        /// <summary>
        /// Saves the row made by GetMessageDataForMessageLogInsert.
        /// </summary>
        /// <returns>0 when saved, -1 when the save failed.</returns>
        public static int InsertMessageLog(DataTable messageData)
        {
            try
            {
                new StoredProcedure().TransactionalGetValue(new ArrayList { "dbo.spHL7InsertMessageLog" }, new ArrayList { messageData });
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }
    }
}
