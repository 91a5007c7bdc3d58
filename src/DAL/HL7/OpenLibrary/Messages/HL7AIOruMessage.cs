using System;
using System.Collections.Generic;
using System.Linq;

namespace veldania.med.vbecs.DAL.HL7.OpenLibrary.Messages
{
    /// <summary>
    /// A blood bank instrument's result message (ORU), made from its HL7 text. Segments end at
    /// carriage returns, fields are split at the character after "MSH", and components at the
    /// first encoding character. The README gives the fields that are read.
    /// </summary>
    public class HL7AIOruMessage
    {
        public HL7AIOruMessage(string hl7Message)
        {
            var segments = hl7Message.Split(new[] { '\r' }, StringSplitOptions.RemoveEmptyEntries);
            var fieldSeparator = segments[0][3];
            var componentSeparator = segments[0][4];
            ObxSegments = new List<ObxSegment>();
            foreach (var segment in segments)
            {
                var fields = new Fields(segment.Split(fieldSeparator), componentSeparator);
                switch (fields[0])
                {
                    case "MSH":
                        // MSH-1 is the field separator itself, so MSH-n is at n - 1.
                        Msh = new MshSegment { ReceivingFacility = fields.Component(5) };
                        break;
                    case "OBR":
                        Obr = new ObrSegment
                        {
                            UnitId = fields.Component(3),
                            TestName = fields.Component(4),
                            SpecimenUid = fields.Component(7),
                            TestComment = fields[13],
                            InstrumentName = fields[20]
                        };
                        break;
                    case "OBX":
                        ObxSegments.Add(new ObxSegment
                        {
                            TestTypeId = fields.Component(3),
                            TestResultId = fields[5],
                            SpecimenActionCode = fields[11].FirstOrDefault(),
                            TestDateTime = HL7DateFormat.ConvertHL7DateTimeToDateTime(fields[14]),
                            TestTechId = fields.Component(16)
                        });
                        break;
                }
            }
        }

        public MshSegment Msh { get; }
        public ObrSegment Obr { get; }
        public List<ObxSegment> ObxSegments { get; }

        public class MshSegment
        {
            /// <summary>MSH-6, the division code.</summary>
            public string ReceivingFacility { get; set; }
        }

        public class ObrSegment
        {
            /// <summary>OBR-3 (filler order number): the blood unit ID.</summary>
            public string UnitId { get; set; }
            /// <summary>OBR-4 (universal service identifier): the panel name.</summary>
            public string TestName { get; set; }
            /// <summary>OBR-7: the specimen UID.</summary>
            public string SpecimenUid { get; set; }
            /// <summary>OBR-13 (relevant clinical information): the instrument's comment.</summary>
            public string TestComment { get; set; }
            /// <summary>OBR-20 (filler field 1): the instrument's name.</summary>
            public string InstrumentName { get; set; }
        }

        public class ObxSegment
        {
            /// <summary>OBX-3 (observation identifier): the test type.</summary>
            public string TestTypeId { get; set; }
            /// <summary>OBX-5 (observation value): the result text.</summary>
            public string TestResultId { get; set; }
            /// <summary>OBX-11 (observation result status), F for final.</summary>
            public char SpecimenActionCode { get; set; }
            /// <summary>OBX-14 (date/time of the observation).</summary>
            public DateTime TestDateTime { get; set; }
            /// <summary>OBX-16 (responsible observer): the technician's ID.</summary>
            public string TestTechId { get; set; }
        }

        /// <summary>
        /// The fields of one segment; a field past the end is empty.
        /// </summary>
        private class Fields
        {
            private readonly string[] _fields;
            private readonly char _componentSeparator;

            internal Fields(string[] fields, char componentSeparator)
            {
                _fields = fields;
                _componentSeparator = componentSeparator;
            }

            internal string this[int index] => index < _fields.Length ? _fields[index] : string.Empty;

            /// <summary>The field's first component.</summary>
            internal string Component(int index) => this[index].Split(_componentSeparator)[0];
        }
    }
}
