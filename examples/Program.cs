/*
 * Dispatches on the first argument to one of three jobs. The first reads an instrument result file
 * and saves it as pending tests for a panel. The second builds and sends one blood product
 * dispense message. The third reactivates the BCE_COTS interface and reports how many messages
 * were logged. Exit codes are 0 on success, 1 when result processing returns errors and 2 for bad
 * usage. A malformed GUID or enum name throws out of Main instead.
 */
using System;
using System.IO;
using veldania.med.vbecs.Common;
using veldania.med.vbecs.DAL.HL7.OpenLibrary.Messages;
using veldania.med.vbecs.DAL.HL7AL;

namespace veldania.med.vbecs.Example
{
    /// <summary>
    /// Does a caller's part of Back end's jobs:
    ///   results MESSAGE_FILE PANEL_NAME
    ///   bps BLOOD_UNIT_GUID PATIENT_GUID ORDERED_COMPONENT_GUID ISSUE_TO_LOCATION DISPENSE_STATUS
    ///   resend
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no arguments the empty string matches no case, so usage is printed.
            switch (args.Length > 0 ? args[0] : string.Empty)
            {
                // Each `when` guard ties a verb to its exact argument count, so "results" with an
                // extra argument falls to the default case.
                case "results" when args.Length == 3:
                    // A file's line ends become the carriage returns that end HL7 segments.
                    var text = File.ReadAllText(args[1]).Replace("\r\n", "\r").Replace('\n', '\r');
                    // Enum.Parse is case-sensitive here, so the panel must be spelled as a
                    // BloodTestPanelName member, e.g. CrossMatch.
                    var panel = Enum.Parse<BloodTestPanelName>(args[2]);
                    var errors = PendingResultsController.ProcessTestResults(new HL7AIOruMessage(text), panel);
                    foreach (var error in errors)
                    {
                        Console.WriteLine(error);
                    }
                    if (errors.Count == 0)
                    {
                        Console.WriteLine("The results were saved as pending tests.");
                    }
                    return errors.Count == 0 ? 0 : 1;
                case "bps" when args.Length == 6:
                    VbecsBpsMessage.ConstructAndSendMessage(Guid.Parse(args[1]), Guid.Parse(args[2]), Guid.Parse(args[3]), args[4],
                                                            Enum.Parse<HL7BPDispenseStatus>(args[5]));
                    Console.WriteLine("The BPS message was put on the message log, if the BCE_COTS interface is active.");
                    return 0;
                case "resend" when args.Length == 1:
                    // The number returned by the activation update is printed as the count of
                    // messages put on the log.
                    Console.WriteLine($"{VbecsBpsMessage.BceCotsInterfaceActivationUpdate(true)} BPS messages were put on the message log.");
                    return 0;
                default:
                    Console.Error.WriteLine("usage: results MESSAGE_FILE PANEL_NAME");
                    Console.Error.WriteLine("       bps BLOOD_UNIT_GUID PATIENT_GUID ORDERED_COMPONENT_GUID ISSUE_TO_LOCATION DISPENSE_STATUS");
                    Console.Error.WriteLine("       resend");
                    return 2;
            }
        }
    }
}
