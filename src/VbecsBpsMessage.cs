using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using veldania.med.vbecs.Common;
using veldania.med.vbecs.DAL.HL7.OpenLibrary;

namespace veldania.med.vbecs.DAL.HL7AL
{
    /// <summary>
    /// This object is used to construct an HL7 BPS, Blood Product Status, message.  This message is sent to the BCE HL7 interface and will
    /// be interpreted by the BCE system.
    /// </summary>
    public sealed class VbecsBpsMessage
    {
        #region Constants and Data Types

        /// <summary>
        /// HL7 ends each segment with a carriage return only. Every Build*Segment method ends its
        /// segment with this, and the receiver splits segments on it.
        /// </summary>
        private const string CARRIAGE_RETURN = "\r";
        /// <summary>
        /// This is the message type and trigger event, joined by the repetition character '~'. It
        /// is written as is into MSH-9.
        /// </summary>
        private const string MESSAGE_TYPE = "BPS~O29";
        private const string ERROR_SAVING_HL7 = "ERROR ENCOUNTERED PROCESSING REQUEST\n\n\n " +
                                                "The code location and error description are as follows: " +
                                                "HL7AL.VbecsBpsMessage.ConstructAndSendMessage(): " +
                                                "Unable to save new HL7 message in the MessageLog table.";
        private const string ERROR_RETRIEVING_VBECS_DATA =
            "ERROR ENCOUNTERED PROCESSING REQUEST\n\n\n " +
            "The code location and error description are as follows: " +
            "HL7AL.VbecsBpsMessage.ConstructAndSendMessage(): " +
            "Unable to retrieve blood unit and patient data from the database.";
        /// <summary>
        /// This text is sent in the crossmatch OBX in place of the stored crossmatch result
        /// whenever the caller marks the unit as electronically crossmatched.
        /// </summary>
        private const string ECM = "Compatible - Electronically Crossmatched";

        /// <summary>
        /// This class is used to capture the required data fields that will be required to generate the HL7 BPS outbound message.
        /// </summary>
        private sealed class VbecsBpsMessageData
        {
            #region Declarations

            private string _antibodyScreenResult;
            private string _bloodUnitGuid;
            private string _componentClassId;
            private string _componentClassName;
            private string _cprsOrderNumber;
            private string _crossmatchResult;
            private string _divisionCode;
            private string _eyeReadableUnitId;
            private string _issueToLocationName;
            private string _orderingProviderFirstName;
            private string _orderingProviderId;
            private string _orderingProviderLastName;
            private string _orderingProviderMiddleInitial;
            private string _patientABO;
            private string _patientDob;
            private string _patientFirstName;
            private string _patientGuid;
            private string _patientIcn;
            private string _patientLastName;
            private string _patientMiddleName;
            private string _patientRh;
            private string _patientSexCode;
            private string _patientNumber;
            private string _patientTransfusionRequirements;
            private string _requiredUnitQuantity;
            private string _treatingSpecialtyCode;
            private string _unitAboRh;
            private string _unitExpirationDate;
            private string _unitProductCode;
            private string _vistaPatientId;

            #endregion Declarations

            #region Properties

            internal string AntibodyScreenResult
            {
                get { return _antibodyScreenResult; }
                set { _antibodyScreenResult = value; }
            }

            internal string BloodUnitGuid
            {
                get { return _bloodUnitGuid; }
                set { _bloodUnitGuid = value; }
            }

            /// <summary>
            /// The DodComponentCode/ComponentClassName is identical to the Vista componentId/Vista componentName.  It just uses a
            /// different terminology.  On the BPS messages, the required Id value is the code, i.e., "Red Blood Cell", "Red"; and the
            /// required Name value is the "Blood Product Name", i.e, "Red Blood Cells".  Since terminology seems to exist depending on the
            /// the origin of the terminology, we will store and forward the required Id values as ComponentClassId.  This is the Id based
            /// on the formatting of the DodComponentCode.  The required Name values will be the ComponentClassName values.
            /// </summary>
            internal string ComponentClassId
            {
                get { return _componentClassId; }
                set { _componentClassId = value; }
            }

            internal string ComponentClassName
            {
                get { return _componentClassName; }
                set { _componentClassName = value; }
            }

            internal string CprsOrderNumber
            {
                get { return _cprsOrderNumber; }
                set { _cprsOrderNumber = value; }
            }

            internal string DivisionCode
            {
                get { return _divisionCode; }
                set { _divisionCode = value; }
            }

            internal string CrossmatchResult
            {
                get { return _crossmatchResult; }
                set { _crossmatchResult = value; }
            }

            internal string EyeReadableUnitId
            {
                get { return _eyeReadableUnitId; }
                set { _eyeReadableUnitId = value; }
            }

            internal string IssueToLocationName
            {
                get { return _issueToLocationName; }
                set { _issueToLocationName = value; }
            }

            internal string OrderingProviderFirstName
            {
                get { return _orderingProviderFirstName; }
                set { _orderingProviderFirstName = value; }
            }

            internal string OrderingProviderId
            {
                get { return _orderingProviderId; }
                set { _orderingProviderId = value; }
            }

            internal string OrderingProviderLastName
            {
                get { return _orderingProviderLastName; }
                set { _orderingProviderLastName = value; }
            }

            internal string OrderingProviderMiddleInitial
            {
                get { return _orderingProviderMiddleInitial; }
                set { _orderingProviderMiddleInitial = value; }
            }

            internal string PatientABO
            {
                get { return _patientABO; }
                set { _patientABO = value; }
            }

            internal string PatientDob
            {
                get { return _patientDob; }
                set { _patientDob = value; }
            }

            internal string PatientFirstName
            {
                get { return _patientFirstName; }
                set { _patientFirstName = value; }
            }

            internal string PatientGuid
            {
                get { return _patientGuid; }
                set { _patientGuid = value; }
            }

            internal string PatientIcn
            {
                get { return _patientIcn; }
                set { _patientIcn = value; }
            }

            internal string PatientLastName
            {
                get { return _patientLastName; }
                set { _patientLastName = value; }
            }

            internal string PatientMiddleName
            {
                get { return _patientMiddleName; }
                set { _patientMiddleName = value; }
            }

            internal string PatientRh
            {
                get { return _patientRh; }
                set { _patientRh = value; }
            }

            internal string PatientSexCode
            {
                get { return _patientSexCode; }
                set { _patientSexCode = value; }
            }

            internal string PatientNumber
            {
                get { return _patientNumber; }
                set { _patientNumber = value; }
            }

            internal string PatientTransfusionRequirements
            {
                get { return _patientTransfusionRequirements; }
                set { _patientTransfusionRequirements = value; }
            }

            internal string RequiredUnitQuantity
            {
                get { return _requiredUnitQuantity; }
                set { _requiredUnitQuantity = value; }
            }

            internal string TreatingSpecialtyCode
            {
                get { return _treatingSpecialtyCode; }
                set { _treatingSpecialtyCode = value; }
            }

            internal string UnitAboRh
            {
                get { return _unitAboRh; }
                set { _unitAboRh = value; }
            }

            internal string UnitExpirationDate
            {
                get { return _unitExpirationDate; }
                set { _unitExpirationDate = value; }
            }

            internal string UnitProductCode
            {
                get { return _unitProductCode; }
                set { _unitProductCode = value; }
            }

            internal string VistaPatientId
            {
                get { return _vistaPatientId; }
                set { _vistaPatientId = value; }
            }

            #endregion Properties
        }

        #endregion Constants and Data Types

        #region BceCotsInterfaceActivationUpdate

        /// <summary>
        /// Creates BPS messages for all issued in progress/completed orders and
        /// saves them to the message log.
        /// </summary>
        /// <param name="isActive">Indicates if the interface was turned on or off.</param>
        /// <returns>The number of BPS messages that were put on the message log to be re-sent.</returns>
        public static int BceCotsInterfaceActivationUpdate(bool isActive)
        {
            //Get all of the in progress/complete issue blood unit and patient guids.
            //Cross reference the blood unit status to the status code to use when
            //sending the status to BCE.
            //Resend each of the issues.

            int bpsMessagesAdded = 0;

            if (isActive)
            {
                string spName = "dbo.spGetBloodUnitAndPatientGuids";
                DataSet results = veldania.med.vbecs.Common.StoredProcedure.GetData(spName);

                // An empty, missing or multi-table result queues nothing and returns 0.
                if (results != null &&
                    results.Tables != null &&
                    results.Tables.Count == 1 &&
                    results.Tables[0].Rows != null &&
                    results.Tables[0].Rows.Count > 0)
                {
                    int rows = results.Tables[0].Rows.Count;

                    ArrayList bpsStoredProcedureNames = new ArrayList(rows);
                    ArrayList bpsStoredProcedureParameters = new ArrayList(rows);

                    // One interface object is shared by every message in this batch, so all of
                    // them use the same delimiters and header IDs.
                    HL7Interface bceInterface =
                        new HL7Interface(veldania.med.vbecs.Common.InterfaceName.BCE_COTS.ToString());

                    for (int i = 0; i < rows; i++)
                    {
                        DataRow row = results.Tables[0].Rows[i];

                        Guid bloodUnitGuid = (Guid) row["BloodUnitGuid"];
                        Guid patientGuid = (Guid) row["PatientGuid"];
                        Guid orderedComponentGuid = (Guid) row["OrderedComponentGuid"];
                        string issueLocationName = row["IssueToLocationName"].ToString();

                        HL7BPDispenseStatus dispenseStatus = HL7BPDispenseStatus.None;
                        // Unit status codes are mapped to the BPX dispense status. Issued ("S")
                        // and transfused ("C") both report Completed, and "I" reports InProgress.
                        // Any other code leaves None and the row is skipped.
                        switch ((string) row["UnitStatusCode"])
                        {
                            case "S": //Issued
                            case "C": //Transfused
                                dispenseStatus = HL7BPDispenseStatus.Completed;
                                break;
                            case "I": //In-process of being Transfused
                                dispenseStatus = HL7BPDispenseStatus.InProgress;
                                break;
                            default:
                                break;
                        }

                        // Only rows with a mapped status are queued and counted. The return value
                        // can therefore be lower than the number of rows read.
                        if (dispenseStatus != HL7BPDispenseStatus.None)
                        {
                            // Names and parameter tables are added in pairs. TransactionalGetValue
                            // matches them by position, so both lists must stay the same length
                            // and order.
                            bpsStoredProcedureNames.Add("dbo.spHL7InsertMessageLog");
                            // The private overload is used here on purpose. It does not check
                            // InterfaceActiveIndicator, so messages are built even while the flag
                            // is being switched on. The electronic crossmatch flag is always false
                            // on resend.
                            bpsStoredProcedureParameters.Add(ConstructMessage(
                                                                 bceInterface, bloodUnitGuid, patientGuid,
                                                                 orderedComponentGuid,
                                                                 issueLocationName,
                                                                 dispenseStatus, false));
                            bpsMessagesAdded++;
                        }
                    }

                    // If every row had an unmapped status, no database call is made.
                    if (bpsStoredProcedureNames.Count > 0 &&
                        bpsStoredProcedureParameters.Count > 0)
                    {
                        veldania.med.vbecs.Common.StoredProcedure transact =
                            new veldania.med.vbecs.Common.StoredProcedure();
                        // All queued inserts are handed over in a single call rather than one
                        // insert per row.
                        transact.TransactionalGetValue(
                            bpsStoredProcedureNames, bpsStoredProcedureParameters);
                    }
                }
            }

            // This count is of messages handed to the insert, not of rows confirmed by the
            // database.
            return bpsMessagesAdded;
        }

        #endregion BceCotsInterfaceActivationUpdate

        #region ConstructMessage

        /// <summary>
        /// This static function is used to construct HL7 BPS message data using blood unit and patient guids as the selection criteria in regards to
        /// data selection.  This version of the function provides the capability to construct the message data and returns the data to the calling
        /// application in a datatable object.  This datatable object can subsequently populate the input parameters of the
        /// spHL7MessageLogInsert_dt stored procedure.
        /// </summary>
        /// <param name="bloodUnitGuid">Required GUID value that specifies a unique blood unit to retrieve data for.</param>
        /// <param name="patientGuid">Required GUID value that specifies a unique patient to retrieve data for.</param>
        /// <param name="orderedComponentGuid">Required GUID value that specifies a unique order item to retrieve data for.</param>
        /// <param name="issueToLocationName">Optional, though required when the BPX.27 is set to 1.</param>
        /// <param name="dispenseStatus">Required when the BPX.27 is set to 1.</param>
        /// <returns>A DataTable object populated with the required inputs to insert a new HL7 message log entry with the status of
        /// ReadyToSend using the spHL7MessageLogInsert_dt stored procedure.</returns>
        public static DataTable ConstructMessage(Guid bloodUnitGuid, Guid patientGuid, Guid orderedComponentGuid, string issueToLocationName,
            HL7BPDispenseStatus dispenseStatus, bool electronicCrossmatch)
        {

            #region Required Field Checks

            // Both GUID checks run before throwing, so one ArgumentException can name both bad
            // values, for example "bloodUnitGuid is not valid and patientGuid is not valid".
            // orderedComponentGuid is not checked here.
            string invalidParams = String.Empty;
            if (bloodUnitGuid == Guid.Empty)
            {
                invalidParams = "bloodUnitGuid is not valid";
            }
            if (patientGuid == Guid.Empty)
            {
                invalidParams = invalidParams == String.Empty
                                    ? "patientGuid is not valid"
                                    : invalidParams + " and patientGuid is not valid";
            }
            if (invalidParams != String.Empty)
            {
                throw (new ArgumentException(invalidParams));
            }

            #endregion Required Field Checks

            // The interface settings are read on every call, so the active flag and delimiters
            // reflect the current configuration.
            var bceInterface = new HL7Interface(veldania.med.vbecs.Common.InterfaceName.BCE_COTS.ToString());
            // When the interface is inactive, no message is built and no data is read.
            if (bceInterface.InterfaceActiveIndicator)
            {
                return HL7MessageLog.GetMessageDataForMessageLogInsert(
                     ConstructHL7BpsMessage(bceInterface, bloodUnitGuid, patientGuid, orderedComponentGuid, issueToLocationName, dispenseStatus, electronicCrossmatch),
                     MessageStatus.Ready_To_Send, bceInterface, UpdateFunction.Construct_and_Send_VBECS_BPS_Message);
            }

            // An inactive interface yields an empty DataTable with no columns, not null. Callers
            // that feed the result to the insert procedure must test for rows first.
            return new DataTable();
        }

        #endregion ConstructMessage

        #region ConstructAndSendMessage

        /// <summary>
        /// This static function will construct and save to the messagelog an HL7 BPS HL7 message
        /// using bloodunit and patient guids as the selection criteria in regards to data selection.
        /// </summary>
        /// <param name="bloodUnitGuid">Required GUID value that specifies a unique blood unit to retrieve data for.</param>
        /// <param name="patientGuid">Required GUID value that specifies a unique patient to retrieve data for.</param>
        /// <param name="orderedComponentGuid">Required GUID value that specifies a unique order item to retrieve data for.</param>
        /// <param name="issueToLocationName">Optional, though required when the BPX.27 is set to 1.</param>
        /// <param name="dispenseStatus">Required.</param>
        public static void ConstructAndSendMessage(Guid bloodUnitGuid, Guid patientGuid, Guid orderedComponentGuid, string issueToLocationName,
            HL7BPDispenseStatus dispenseStatus)
        {
            #region Required Field Checks

            // This is the same combined GUID check as the public ConstructMessage, run before any
            // database work.
            string invalidParams = string.Empty;
            if (bloodUnitGuid == Guid.Empty)
            {
                invalidParams = "bloodUnitGuid is not valid";
            }

            if (patientGuid == Guid.Empty)
            {
                invalidParams = invalidParams == string.Empty
                                    ? "patientGuid is not valid"
                                    : invalidParams + " and patientGuid is not valid";
            }

            if (invalidParams != string.Empty)
            {
                throw new ArgumentException(invalidParams);
            }

            #endregion Required Field Checks

            var bceInterface = new HL7Interface(veldania.med.vbecs.Common.InterfaceName.BCE_COTS.ToString());
            // When the interface is inactive, this method does nothing and raises no error.
            if (bceInterface.InterfaceActiveIndicator)
            {
                // The message is built and logged with status Ready_To_Send, which leaves sending
                // to whatever reads the message log.
                DataTable hl7MessageLogParameters =
                    HL7MessageLog.GetMessageDataForMessageLogInsert(
                        ConstructHL7BpsMessage(bceInterface, bloodUnitGuid, patientGuid, orderedComponentGuid, issueToLocationName, dispenseStatus, false),
                        MessageStatus.Ready_To_Send, bceInterface, UpdateFunction.Construct_and_Send_VBECS_BPS_Message);
            
                int returnValue = HL7MessageLog.InsertMessageLog(hl7MessageLogParameters);
                // Any nonzero return from InsertMessageLog is treated as a failed save and raised
                // as an HL7Exception.
                if (returnValue != 0)
                {
                    throw new HL7Exception(ERROR_SAVING_HL7);
                }
            }
        }

        /// <summary>
        /// This static function is used to construct HL7 BPS message data using blood unit and patient guids as the selection criteria in regards to
        /// data selection.  This version of the function constructs the message data for a given interface and returns it so that it
        /// can be loaded into the message log database table.
        /// </summary>
        /// <param name="bceInterface">Required.</param>
        /// <param name="bloodUnitGuid">Required GUID value that specifies a unique blood unit to retrieve data for.</param>
        /// <param name="patientGuid">Required GUID value that specifies a unique patient to retrieve data for.</param>
        /// <param name="orderedComponentGuid">Required GUID value that specifies a unique order item to retrieve data for.</param>
        /// <param name="issueToLocationName">Optional, though required when the BPX.27 is set to 1.</param>
        /// <param name="dispenseStatus">Required when the BPX.27 is set to 1.</param>
        /// <returns>A DataTable object populated with the required inputs to insert a new HL7 message log entry with the status of
        /// ReadyToSend using the spHL7MessageLogInsert_dt stored procedure.</returns>
        private static DataTable ConstructMessage(HL7Interface bceInterface, Guid bloodUnitGuid, Guid patientGuid, Guid orderedComponentGuid, string issueToLocationName,
            HL7BPDispenseStatus dispenseStatus, bool electronicCrossmatch)
        {
            #region Required Field Checks

            string invalidParams = string.Empty;
            if (bceInterface == null)
            {
                invalidParams = "bceInterface is not valid";
            }
            if (bloodUnitGuid == Guid.Empty)
            {
                invalidParams = invalidParams == string.Empty
                                    ? "bloodUnitGuid is not valid"
                                    : invalidParams + " and bloodUnitGuid is not valid";
            }
            if (patientGuid == Guid.Empty)
            {
                invalidParams = invalidParams == string.Empty
                                    ? "patientGuid is not valid"
                                    : invalidParams + " and patientGuid is not valid";
            }
            if (invalidParams != String.Empty)
            {
                throw (new ArgumentException(invalidParams));
            }

            #endregion Required Field Checks

            return HL7MessageLog.GetMessageDataForMessageLogInsert(
                ConstructHL7BpsMessage(bceInterface, bloodUnitGuid, patientGuid, orderedComponentGuid, issueToLocationName, dispenseStatus, electronicCrossmatch),
                MessageStatus.Ready_To_Send, bceInterface, UpdateFunction.Construct_and_Send_VBECS_BPS_Message);
        }

        #endregion ConstructAndSendMessage

        #region ConstructHL7BpsMessage

        /// <summary>
        /// This static function is used to construct an HL7 BPS message.
        /// </summary>
        /// <param name="bceInterface">Required.</param>
        /// <param name="bloodUnitGuid">Required.</param>
        /// <param name="patientGuid">Required.</param>
        /// <param name="orderedComponentGuid">Required.</param>
        /// <param name="issueToLocationName">Required.</param>
        /// <param name="dispenseStatus">Required.</param>
        /// <param name="electronicCrossmatch">Required.</param>
        /// <returns>A string that contains the HL7 message ready for transmission.</returns>
        private static string ConstructHL7BpsMessage(HL7Interface bceInterface, Guid bloodUnitGuid, Guid patientGuid, Guid orderedComponentGuid, string issueToLocationName,
           HL7BPDispenseStatus dispenseStatus, bool electronicCrossmatch)
        {
            // This assembles MSH, PID, PV1, ORC, BPO, BPX and then OBX, in the order the BPS~O29
            // structure requires. Reordering the Append calls changes the message structure the
            // receiver parses.

            // Patient transfusion requirements are joined with EncodingCharacters[1]. That is the
            // second encoding character, '~' for "^~\&", so they arrive as repetitions of one
            // field.
            VbecsBpsMessageData vbecsBpsMessageData = GetBloodUnitAndPatientDataForBce(bloodUnitGuid,
                                                                                                        patientGuid, orderedComponentGuid,
                                                                                                        issueToLocationName,
                                                                                                        bceInterface.EncodingCharacters[1]);

            // The caller's location name overwrites whatever the data object holds, so BPX uses
            // exactly what was passed in.
            vbecsBpsMessageData.IssueToLocationName = issueToLocationName;
            // The patient's current location is read separately from the stored procedure data and
            // supplies only the PV1 segment.
            PatientLocation patientLocation = PatientLocation.GetCurrentPatientLocation(patientGuid);
            // A single timestamp feeds MSH-7, BPX status time and the control ID, so all three
            // agree within one message.
            DateTime datetimeNow = DateTime.Now;
            // The "zzz" offset contains a colon that is stripped to fit the HL7 time zone form.
            // For example, an offset of "-05:00" becomes "-0500" at the end of the value.
            string dtmMessageTime = datetimeNow.ToString("yyyyMMddHHmmsszzz").Replace(":", "");
            // This value is only a suffix. BuildMshSegment prefixes it with "VBECS" to form
            // MSH-10.
            string messageControlId = datetimeNow.ToString("yMMddHHmmssffff");

            StringBuilder hl7StringBuilder = new StringBuilder();
            hl7StringBuilder.Append(BuildMshSegment(bceInterface, messageControlId, dtmMessageTime));
            hl7StringBuilder.Append(BuildPidSegment(bceInterface, vbecsBpsMessageData));
            hl7StringBuilder.Append(BuildPv1Segment(bceInterface, vbecsBpsMessageData, patientLocation));
            hl7StringBuilder.Append(BuildOrcSegment(bceInterface, vbecsBpsMessageData));
            hl7StringBuilder.Append(BuildBpoSegment(bceInterface, vbecsBpsMessageData));
            hl7StringBuilder.Append(BuildBpxSegment(bceInterface, vbecsBpsMessageData, dispenseStatus, dtmMessageTime));
            hl7StringBuilder.Append(BuildObxSegments(bceInterface, vbecsBpsMessageData, electronicCrossmatch));

            return hl7StringBuilder.ToString();
        }

        /// <summary>
        /// This static function is used to retrieve patient and blood unit data to be used when constructing an HL7 outbound BPS message.
        /// </summary>
        /// <param name="bloodUnitGuid">Required GUID value that specifies a unique blood unit to retrieve data for.</param>
        /// <param name="patientGuid">Required GUID value that specifies a unique patient to retrieve data for.</param>
        /// <param name="orderedComponentGuid">Required GUID value that specifies a unique order item to retrieve data for.</param>
        /// <param name="issueToLocation">The location the blood unit is issued to.</param>
        /// <param name="transfusionRequirementsSeparator">Required character used to separate the patient transfusion requirements.</param>
        /// <returns>A VbecsBpsMessage.VbecsBpsMessageData object populated with the required inputs to construct an HL7 message.</returns>
        private static VbecsBpsMessageData
            GetBloodUnitAndPatientDataForBce(Guid bloodUnitGuid, Guid patientGuid, Guid orderedComponentGuid, string issueToLocation,
                                             char transfusionRequirementsSeparator)
        {
            // This stays null only on the failure path, which throws, so callers never receive
            // null.
            VbecsBpsMessageData vbecsBpsMessageData = null;

            SqlParameter[] spParameters =
            {
                new SqlParameter("@patientguid", SqlDbType.UniqueIdentifier),
                new SqlParameter("@bloodunitguid", SqlDbType.UniqueIdentifier),
                new SqlParameter("@orderedcomponentguid", SqlDbType.UniqueIdentifier)
            };
            // The parameter order matches the SqlParameter array: index 0 is the patient, 1 the
            // unit and 2 the ordered component.
            spParameters[0].Value = patientGuid;

            spParameters[1].Value = bloodUnitGuid;

            spParameters[2].Value = orderedComponentGuid;

            string spName = "dbo.spGetBloodUnitAndPatientData";
            DataSet results = veldania.med.vbecs.Common.StoredProcedure.GetData(spName, spParameters);

            // The procedure must return exactly four tables and exactly one patient row. Anything
            // else raises ERROR_RETRIEVING_VBECS_DATA instead of building a partial message.
            // Tables 1 and 2 are read at row 0 below.
            if (results != null &&
                results.Tables != null &&
                results.Tables.Count == 4 &&
                results.Tables[0].Rows != null &&
                results.Tables[0].Rows.Count == 1)
            {
                string transfusionRequirements = string.Empty;

                // Table 3 holds zero or more transfusion requirement rows. With none, the BPO
                // requirements field is left empty.
                int transfusionRequirementsCount = results.Tables[3] != null ? results.Tables[3].Rows.Count : 0;
                if (transfusionRequirementsCount > 0)
                {
                    DataTable transfusionRequirementsDataTable = results.Tables[3];
                    StringBuilder transfusionRequirementsStringBuilder = new StringBuilder();
                    ArrayList transfusionRequirementsArrayList = new ArrayList();

                    for (int i = 0; i < transfusionRequirementsCount; i++)
                    {
                        // Values are trimmed before the duplicate test, so entries differing only
                        // in surrounding spaces count once. The comparison is case sensitive.
                        string strPatientTransfusionRequirement =
                            Convert.ToString(transfusionRequirementsDataTable.Rows[i]["PatientTransfusionRequirement"]).Trim();
                        // Only the first occurrence of each requirement is kept, in row order. For
                        // example, rows "A", "B", "A" with separator '~' give "A~B".
                        if (!transfusionRequirementsArrayList.Contains(strPatientTransfusionRequirement))
                        {
                            transfusionRequirementsStringBuilder.Append(strPatientTransfusionRequirement);
                            transfusionRequirementsStringBuilder.Append(transfusionRequirementsSeparator);

                            transfusionRequirementsArrayList.Add(strPatientTransfusionRequirement);
                        }
                    }

                    // This drops the one trailing separator left by the loop. The length test
                    // covers the case where nothing was appended.
                    int length = transfusionRequirementsStringBuilder.Length;
                    if (length > 0)
                    {
                        transfusionRequirementsStringBuilder.Remove(length - 1, 1);
                    }

                    transfusionRequirements = transfusionRequirementsStringBuilder.ToString();
                }

                // Table 0 supplies patient data and the antibody screen, table 1 unit data, and
                // table 2 order, provider and crossmatch data. Each table's first row is used.
                vbecsBpsMessageData = new VbecsBpsMessageData
                                      {
                                          PatientNumber = results.Tables[0].Rows[0]["PatientSsn"].ToString(),
                                          VistaPatientId = results.Tables[0].Rows[0]["VistaPatientId"].ToString(),
                                          PatientIcn = results.Tables[0].Rows[0]["PatientIcn"].ToString(),
                                          PatientLastName = results.Tables[0].Rows[0]["PatientLastName"].ToString(),
                                          PatientFirstName = results.Tables[0].Rows[0]["PatientFirstName"].ToString(),
                                          PatientMiddleName = results.Tables[0].Rows[0]["PatientMiddleName"].ToString(),
                                          PatientDob = !results.Tables[0].Rows[0].IsNull("PatientDob")
                                                           ? HL7DateFormat.ConvertDateTimeToHL7(
                                                               (DateTime) results.Tables[0].Rows[0]["PatientDob"])
                                                           : string.Empty,
                                          PatientSexCode = !results.Tables[0].Rows[0].IsNull("PatientSexCode")
                                                               ? results.Tables[0].Rows[0]["PatientSexCode"].ToString()
                                                               : string.Empty,
                                          PatientABO = results.Tables[0].Rows[0]["PatientABO"].ToString(),
                                          PatientRh = results.Tables[0].Rows[0]["PatientRh"].ToString().ToUpper(),
                                          AntibodyScreenResult = results.Tables[0].Rows[0]["TestResultText"].ToString(),
                                          BloodUnitGuid = bloodUnitGuid.ToString(),
                                          DivisionCode = results.Tables[1].Rows[0]["DivisionCode"].ToString(),
                                          EyeReadableUnitId = results.Tables[1].Rows[0]["EyeReadableUnitId"].ToString(),
                                          ComponentClassId = results.Tables[1].Rows[0]["ComponentClassId"].ToString(),
                                          ComponentClassName = results.Tables[1].Rows[0]["ComponentClassName"].ToString(),
                                          UnitProductCode =
                                              results.Tables[1].Rows[0]["UnitProductCode"].ToString().Trim(),
                                          UnitExpirationDate =
                                              VbecsDateTime.AddDivisionTimeZoneForHL7Messages(
                                                  (DateTime) results.Tables[1].Rows[0]["UnitExpirationDate"],
                                                  results.Tables[1].Rows[0]["DivisionCode"].ToString()),
                                          UnitAboRh = results.Tables[1].Rows[0]["UnitAboRh"].ToString().Trim(),
                                          TreatingSpecialtyCode =
                                              results.Tables[2].Rows[0]["TreatingSpecialtyCode"].ToString(),
                                          RequiredUnitQuantity =
                                              results.Tables[2].Rows[0]["RequiredUnitQuantity"].ToString(),
                                          CprsOrderNumber = results.Tables[2].Rows[0]["CprsOrderNumber"].ToString(),
                                          OrderingProviderId = results.Tables[2].Rows[0]["OrderingProviderId"].ToString(),
                                          OrderingProviderLastName =
                                              results.Tables[2].Rows[0]["OrderingProviderLastName"].ToString(),
                                          OrderingProviderFirstName =
                                              results.Tables[2].Rows[0]["OrderingProviderFirstName"].ToString(),
                                          OrderingProviderMiddleInitial =
                                              results.Tables[2].Rows[0]["OrderingProviderMiddleInitial"].ToString(),
                                          CrossmatchResult = results.Tables[2].Rows[0]["CrossmatchResultText"].ToString(),
                                          PatientTransfusionRequirements = transfusionRequirements
                                      };
            }
            else
            {
                // Any shape mismatch in the result stops the whole message build. In the bulk
                // resend, this exception escapes before any insert is made.
                throw (new HL7Exception(ERROR_RETRIEVING_VBECS_DATA));
            }
            return vbecsBpsMessageData;
        }

        #endregion ConstructHL7BpsMessage

        #region BuildMshSegment

        /// <summary>
        /// This static function is used to construct an HL7 BPS MSH segment.
        /// </summary>
        /// <param name="bceInterface">Required.</param>
        /// <param name="messageControlId">Required.</param>
        /// <param name="messageTime">Required.</param>
        /// <returns>A string which contains a segment/record of an HL7 message.</returns>
        private static string BuildMshSegment(HL7Interface bceInterface, string messageControlId, string messageTime)
        {
            /***************************************************************************************************************************************
             * This structure provides the detailed instructions on how to construct an HL7 format outbound BPS message.  The required delimiter
             * for this syntax is the ^ operator; therefore, this message syntax uses the ^ operator as the Segment Delimiter.
             * 
             * The HL7 message supports multi-byte values and the length property of the String object will not provide an accurate length of
             * a string.  The string should be trimmed with the Trim() function in order to remove any white space at the beginning and end of
             * the string.  If multi-byte values exist in a string, only the String's IndexOf() and Insert() functions cannot be used to format the
             * HL7 message; the Insert() function will insert text at specific character positions as defined by the string object's Length
             * property, and using the Length property when multi-byte data exist will not provide accurate character positions within the string
             * object.
             * 
             * The message structure for HL7 messages, BPS~O29.
             * Each type of message consists of different segments and each sement must be processed in the order defined in the structure below.
             * 
             * Each segment value (fields) must be separated by a segment separator value (| is the operator used by this application).
             * (1) Header segment (MSH) 
             *     MSH|^~\&|VBECS|<Division Station #>|LIS|<BCE Station #>|<Date + time stamp>||BPS~O29|VBECS<message control id>|P|2.4|||AL|AL
             * (2) Patient segment (PID)
             * (3) Patient visit segment (PV1)
             * (4) Order segment (ORC)
             * (5) Blood product preparation segment (BPO)
             * (6) Blood product segment (BPX)
             * (7) Observation segments (OBX)
             *     When the BPS status \ blood unit crossmatch result value is not null:
             *     OBX||CE|CMR||<blood-unit-crossmatch-result>
             *     When the BPS status \ blood unit antibody screen result value is not null:
             *     OBX||CE|ASR||<blood-unit-antibody-screen-result>
             *     When the BPS status \ patient's blood aborh result value is not null:
             *     OBX||CE|ABO||<patient-blood-aborh>
             *     When the BPS status \ patient's blood rh result value is not null:
             *     OBX||CE|Rh||<patient-blood-rh>
             * 
             ***************************************************************************************************************************************/

            StringBuilder hl7StringBuilder = new StringBuilder();

            //HL7 message header, MSH, segment.
            //Field separator (|)
            //MSH
            hl7StringBuilder.Append("MSH");
            // Each field is closed by appending the separator. Empty fields are expressed as bare
            // separators, so the count of separators fixes each field's position.
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Encoding characters (^~\&)
            hl7StringBuilder.Append(bceInterface.EncodingCharacters);
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Sending Application (VBECS)
            hl7StringBuilder.Append(bceInterface.VbecsApplicationId.Trim());
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Sending Facility
            if (bceInterface.VbecsFacilityId != null)
                hl7StringBuilder.Append(bceInterface.VbecsFacilityId.Trim());
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Receiving Application (LIS)
            hl7StringBuilder.Append(bceInterface.InterfaceApplicationId.Trim());
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Receiving Facility
            if (bceInterface.InterfaceFacilityId != null)
                hl7StringBuilder.Append(bceInterface.InterfaceFacilityId.Trim());
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Date/Time of message
            hl7StringBuilder.Append(messageTime);
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Security
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Message Type
            hl7StringBuilder.Append(MESSAGE_TYPE);
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Message Control ID
            hl7StringBuilder.Append("VBECS").Append(messageControlId);
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Processing ID (P)
            hl7StringBuilder.Append(bceInterface.ProcessingId);
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Version Number (2.4)
            hl7StringBuilder.Append(bceInterface.VersionId.Trim());
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Sequence Number
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Continuation Pointer
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Accept Acknowledgement Type
            hl7StringBuilder.Append("AL");
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Application Acknowledgement Type (the mode of ACK that we shall expect:initial .. use AL)
            hl7StringBuilder.Append("AL");
            hl7StringBuilder.Append(CARRIAGE_RETURN);

            return hl7StringBuilder.ToString();
        }

        #endregion BuildMshSegment

        #region BuildPidSegment

        /// <summary>
        /// This static function is used to construct an HL7 BPS PID segment.
        /// </summary>
        /// <param name="bceInterface">Required.</param>
        /// <param name="vbecsBpsMessageData">Required.</param>
        /// <returns>A string which contains a segment/record of an HL7 message.</returns>
        private static string BuildPidSegment(HL7Interface bceInterface, VbecsBpsMessageData vbecsBpsMessageData)
        {
            StringBuilder hl7StringBuilder = new StringBuilder();

            //Patient identification segment (PID)
            //Field separator (|)
            //PID
            hl7StringBuilder.Append("PID");
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Set ID
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Patient internal ID
            hl7StringBuilder.Append(vbecsBpsMessageData.PatientIcn);
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //External patient ID
            hl7StringBuilder.Append(vbecsBpsMessageData.VistaPatientId);
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Alternate patient ID-PID
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Patient name
            hl7StringBuilder.Append(vbecsBpsMessageData.PatientLastName);
            // The name is written as last^first^middle using the component separator. An empty
            // middle name still leaves its delimiter.
            hl7StringBuilder.Append(bceInterface.EncodingCharacters[0]);
            hl7StringBuilder.Append(vbecsBpsMessageData.PatientFirstName);
            hl7StringBuilder.Append(bceInterface.EncodingCharacters[0]);
            hl7StringBuilder.Append(vbecsBpsMessageData.PatientMiddleName);
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Mother's maiden name
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Date/time of birth
            hl7StringBuilder.Append(vbecsBpsMessageData.PatientDob);
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Sex
            hl7StringBuilder.Append(vbecsBpsMessageData.PatientSexCode);
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Patient alias
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Race
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Patient address
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //County code
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Phone number - home
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Phone number - business
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Primary language
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Marital status
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Religion
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Patient account number
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //SSN number - patient
            hl7StringBuilder.Append(vbecsBpsMessageData.PatientNumber);
            // SSN is the last field written. Nothing follows it, so no trailing separator is
            // appended.
            hl7StringBuilder.Append(CARRIAGE_RETURN);

            return hl7StringBuilder.ToString();
        }

        #endregion BuildPidSegment

        #region BuildPv1Segment

        /// <summary>
        /// This static function is used to construct an HL7 BPS PV1 segment.
        /// </summary>
        /// <param name="bceInterface">Required.</param>
        /// <param name="vbecsBpsMessageData">Required.</param>
        /// <param name="patientLocation">Required.</param>
        /// <returns>A string which contains a segment/record of an HL7 message.</returns>
        private static string BuildPv1Segment(HL7Interface bceInterface, VbecsBpsMessageData vbecsBpsMessageData, PatientLocation patientLocation)
        {
            StringBuilder hl7StringBuilder = new StringBuilder();


            //Field separator (|)
            //PV1
            hl7StringBuilder.Append("PV1");
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Set ID - PV1
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Patient class
            hl7StringBuilder.Append(patientLocation.InPatientIndicator ? "I" : "O");
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Assigned patient location
            hl7StringBuilder.Append(patientLocation.Name);
            // PV1-3 components are positional. Each unused component still needs its separator so
            // that the location identifier and division land in the right slots.
            hl7StringBuilder.Append(bceInterface.EncodingCharacters[0]);
            hl7StringBuilder.Append(patientLocation.RoomBed);
            hl7StringBuilder.Append(bceInterface.EncodingCharacters[0]);
            //Floor
            hl7StringBuilder.Append(bceInterface.EncodingCharacters[0]);
            //Location identifier
            hl7StringBuilder.Append(patientLocation.Ien);
            hl7StringBuilder.Append(bceInterface.EncodingCharacters[0]);
            //Facility
            hl7StringBuilder.Append(bceInterface.EncodingCharacters[0]);
            //Location status
            hl7StringBuilder.Append(bceInterface.EncodingCharacters[0]);
            //Person location type
            hl7StringBuilder.Append(bceInterface.EncodingCharacters[0]);
            //Building
            hl7StringBuilder.Append(bceInterface.EncodingCharacters[0]);
            //Location description
            hl7StringBuilder.Append(bceInterface.EncodingCharacters[0]);
            //Division code
            hl7StringBuilder.Append(patientLocation.DivisionCode);
            //Division name
            hl7StringBuilder.Append(bceInterface.EncodingCharacters[3]);
            hl7StringBuilder.Append(patientLocation.DivisionName);
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Admission type
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Preadmit number
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Prior patient location
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Attending doctor
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Referring doctor
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Consulting doctor
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Hospital service
            hl7StringBuilder.Append(vbecsBpsMessageData.TreatingSpecialtyCode);
            hl7StringBuilder.Append(CARRIAGE_RETURN);

            return hl7StringBuilder.ToString();
        }

        #endregion BuildPv1Segment

        #region BuildOrcSegment

        /// <summary>
        /// This static function is used to construct an HL7 BPS ORC segment.
        /// </summary>
        /// <param name="bceInterface">Required.</param>
        /// <param name="vbecsBpsMessageData">Required.</param>
        /// <returns>A string which contains a segment/record of an HL7 message.</returns>
        private static string BuildOrcSegment(HL7Interface bceInterface, VbecsBpsMessageData vbecsBpsMessageData)
        {
            StringBuilder hl7StringBuilder = new StringBuilder();

            //Order segment (ORC)
            //Field separator (|)
            //ORC
            hl7StringBuilder.Append("ORC");
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Order control
            hl7StringBuilder.Append("SC");
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Placer order number
            hl7StringBuilder.Append(vbecsBpsMessageData.CprsOrderNumber);
            // The placer order number is sent as "<order number>^OR".
            hl7StringBuilder.Append(bceInterface.EncodingCharacters[0]);
            hl7StringBuilder.Append("OR");
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Filler order number
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Placer group number
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Order status
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Response flag
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Quantity/timing
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Parent
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Date/time of transaction
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Entered by
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Verified by
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Ordering provider
            hl7StringBuilder.Append(vbecsBpsMessageData.OrderingProviderId);
            hl7StringBuilder.Append(bceInterface.EncodingCharacters[0]);
            hl7StringBuilder.Append(vbecsBpsMessageData.OrderingProviderLastName);
            hl7StringBuilder.Append(bceInterface.EncodingCharacters[0]);
            hl7StringBuilder.Append(vbecsBpsMessageData.OrderingProviderFirstName);
            hl7StringBuilder.Append(bceInterface.EncodingCharacters[0]);
            hl7StringBuilder.Append(vbecsBpsMessageData.OrderingProviderMiddleInitial);
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Enterer's location
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Call back phone number
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Order effective date/time
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Order control code reason
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Entering organization
            hl7StringBuilder.Append(vbecsBpsMessageData.DivisionCode);
            hl7StringBuilder.Append(CARRIAGE_RETURN);

            return hl7StringBuilder.ToString();
        }

        #endregion BuildOrcSegment

        #region BuildBpoSegment

        /// <summary>
        /// This static function is used to construct an HL7 BPS BPO segment.
        /// </summary>
        /// <param name="bceInterface">Required.</param>
        /// <param name="vbecsBpsMessageData">Required.</param>
        /// <returns>A string which contains a segment/record of an HL7 message.</returns>
        private static string BuildBpoSegment(HL7Interface bceInterface, VbecsBpsMessageData vbecsBpsMessageData)
        {
            StringBuilder hl7StringBuilder = new StringBuilder();

            //Blood product preparation order segment (BPO)
            //Field separator (|)
            //BPO
            hl7StringBuilder.Append("BPO");
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Set ID - BPO 
            hl7StringBuilder.Append("1");
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Universal service id
            hl7StringBuilder.Append(vbecsBpsMessageData.ComponentClassId);
            hl7StringBuilder.Append(bceInterface.EncodingCharacters[0]);
            hl7StringBuilder.Append(vbecsBpsMessageData.ComponentClassName);
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Processing requirements
            hl7StringBuilder.Append(bceInterface.EncodingCharacters[0]);
            hl7StringBuilder.Append(vbecsBpsMessageData.PatientTransfusionRequirements);
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Quantity
            hl7StringBuilder.Append(vbecsBpsMessageData.RequiredUnitQuantity);
            hl7StringBuilder.Append(CARRIAGE_RETURN);

            return hl7StringBuilder.ToString();
        }

        #endregion BuildBpoSegment

        #region BuildBpxSegment

        /// <summary>
        /// This static function is used to construct an HL7 BPS BPX segment.
        /// </summary>
        /// <param name="bceInterface">Required.</param>
        /// <param name="vbecsBpsMessageData">Required.</param>
        /// <param name="dispenseStatus">Required.</param>
        /// <param name="messageTime">Required.</param>
        /// <returns>A string which contains a segment/record of an HL7 message.</returns>
        private static string BuildBpxSegment(HL7Interface bceInterface, VbecsBpsMessageData vbecsBpsMessageData, HL7BPDispenseStatus dispenseStatus, string messageTime)
        {
            StringBuilder hl7StringBuilder = new StringBuilder();
            
            //Field separator (|)
            //BPX
            hl7StringBuilder.Append("BPX");
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Set ID - BPX 
            hl7StringBuilder.Append("1");
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Blood product dispense status 
            hl7StringBuilder.Append(Utility.GetHL7BPDispenseStatusStringFromEnum(dispenseStatus));
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Extended identifier pending 
            hl7StringBuilder.Append("P");
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Status date/time
            hl7StringBuilder.Append(messageTime);
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Extended identifier = <ien^name>
            hl7StringBuilder.Append(vbecsBpsMessageData.EyeReadableUnitId);
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Dispense blood product code
            hl7StringBuilder.Append(vbecsBpsMessageData.UnitProductCode);
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Dispense donation number
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Actual number of units dispensed
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Expiration date/time
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Fail reason identifier
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Extended identifier type
            hl7StringBuilder.Append("ABORH");
            hl7StringBuilder.Append(bceInterface.EncodingCharacters[0]);
            hl7StringBuilder.Append(vbecsBpsMessageData.UnitAboRh);
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //reserve allocation indicator
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Unit expiration date and time
            hl7StringBuilder.Append(vbecsBpsMessageData.UnitExpirationDate);
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Disposition quantity
            hl7StringBuilder.Append(vbecsBpsMessageData.RequiredUnitQuantity);
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Disposition volume (cc)
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Filler field
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Blood unit identifier
            hl7StringBuilder.Append(vbecsBpsMessageData.BloodUnitGuid);
            hl7StringBuilder.Append(bceInterface.FieldSeparator);
            //Dispense to location
            if (dispenseStatus == HL7BPDispenseStatus.InProgress)
            {
                hl7StringBuilder.Append(vbecsBpsMessageData.IssueToLocationName);
            }
            hl7StringBuilder.Append(CARRIAGE_RETURN);

            return (hl7StringBuilder.ToString());
        }

        #endregion BuildBpxSegment

        #region BuildObxSegment

        /// <summary>
        /// This static function is used to construct HL7 BPS OBX segments.
        /// </summary>
        /// <param name="bceInterface">Required.</param>
        /// <param name="vbecsBpsMessageData">Required.</param>
        /// <param name="electronicCrossmatch">Required.</param>
        /// <returns>A string which contains the OBX segments of an HL7 message.</returns>
        private static string BuildObxSegments(HL7Interface bceInterface, VbecsBpsMessageData vbecsBpsMessageData, bool electronicCrossmatch)
        {
            StringBuilder hl7StringBuilder = new StringBuilder();

            // The crossmatch segment is written when a stored result exists or when the caller
            // marks an electronic crossmatch, even if the stored result is empty.
            if (vbecsBpsMessageData.CrossmatchResult != String.Empty | electronicCrossmatch)
            {
                //Crossmatch observation.
                //OBX
                hl7StringBuilder.Append("OBX");
                hl7StringBuilder.Append(bceInterface.FieldSeparator);
                //Set ID - OBX 
                hl7StringBuilder.Append(bceInterface.FieldSeparator);
                //Value type 
                hl7StringBuilder.Append("CE");
                hl7StringBuilder.Append(bceInterface.FieldSeparator);
                //Observation identifier
                hl7StringBuilder.Append("CMR");
                hl7StringBuilder.Append(bceInterface.FieldSeparator);
                //Observation value
                hl7StringBuilder.Append(bceInterface.FieldSeparator);
                // The electronic crossmatch text takes precedence over any stored crossmatch
                // result.
                if (electronicCrossmatch)
                {
                    hl7StringBuilder.Append(ECM);
                }
                else
                {
                    hl7StringBuilder.Append(vbecsBpsMessageData.CrossmatchResult);
                }
                hl7StringBuilder.Append(CARRIAGE_RETURN);
            }

            // Each OBX is independent and is omitted when its value is empty. The order of the
            // segments is always CMR, ASR, ABO and then Rh.
            if (vbecsBpsMessageData.AntibodyScreenResult != String.Empty)
            {
                //Antibody screen observation.
                //OBX
                hl7StringBuilder.Append("OBX");
                hl7StringBuilder.Append(bceInterface.FieldSeparator);
                //Set ID - OBX 
                hl7StringBuilder.Append(bceInterface.FieldSeparator);
                //Value type
                hl7StringBuilder.Append("CE");
                hl7StringBuilder.Append(bceInterface.FieldSeparator);
                //Observation identifier
                hl7StringBuilder.Append("ASR");
                hl7StringBuilder.Append(bceInterface.FieldSeparator);
                //Observation value
                hl7StringBuilder.Append(bceInterface.FieldSeparator);
                hl7StringBuilder.Append(vbecsBpsMessageData.AntibodyScreenResult);
                hl7StringBuilder.Append(CARRIAGE_RETURN);
            }

            if (vbecsBpsMessageData.PatientABO != String.Empty)
            {
                //Patient blood ABO observation.
                //OBX
                hl7StringBuilder.Append("OBX");
                hl7StringBuilder.Append(bceInterface.FieldSeparator);
                //Set ID - OBX 
                hl7StringBuilder.Append(bceInterface.FieldSeparator);
                //Value type 
                hl7StringBuilder.Append("CE");
                hl7StringBuilder.Append(bceInterface.FieldSeparator);
                //Observation identifier
                hl7StringBuilder.Append("ABO");
                hl7StringBuilder.Append(bceInterface.FieldSeparator);
                //Observation value
                hl7StringBuilder.Append(bceInterface.FieldSeparator);
                hl7StringBuilder.Append(vbecsBpsMessageData.PatientABO);
                hl7StringBuilder.Append(CARRIAGE_RETURN);
            }

            if (vbecsBpsMessageData.PatientRh != String.Empty)
            {
                //Patient blood rh observation.
                //OBX
                hl7StringBuilder.Append("OBX");
                hl7StringBuilder.Append(bceInterface.FieldSeparator);
                //Set ID - OBX 
                hl7StringBuilder.Append(bceInterface.FieldSeparator);
                //Value type 
                hl7StringBuilder.Append("CE");
                hl7StringBuilder.Append(bceInterface.FieldSeparator);
                //Observation identifier
                hl7StringBuilder.Append("Rh");
                hl7StringBuilder.Append(bceInterface.FieldSeparator);
                //Observation value
                hl7StringBuilder.Append(bceInterface.FieldSeparator);
                hl7StringBuilder.Append(vbecsBpsMessageData.PatientRh);
                hl7StringBuilder.Append(CARRIAGE_RETURN);
            }

            // When no observations are present this returns an empty string, and the message ends
            // after BPX.
            return (hl7StringBuilder.ToString());
        }

        #endregion BuildObxSegment
    }
}
