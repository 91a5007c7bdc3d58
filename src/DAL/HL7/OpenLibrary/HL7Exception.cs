/*
 * Exception for HL7 errors, carrying only a message.
 */
using System;

namespace veldania.med.vbecs.DAL.HL7.OpenLibrary
{
    public class HL7Exception : Exception
    {
        public HL7Exception(string message)
            : base(message)
        {
        }
    }
}
