/*
 * Builds the texts returned when pending test results are refused because another session holds a
 * record lock. Each text embeds the unit ID or specimen UID as given.
 */
namespace veldania.med.vbecs.Common.StrRes
{
    /// <summary>
    /// A text resource.
    /// </summary>
    public class StrResItem
    {
        public StrResItem(string resString)
        {
            ResString = resString;
        }

        public string ResString { get; }
    }
}

namespace veldania.med.vbecs.Common.StrRes.ValidMsg
{
    /// <summary>
    /// Texts of record lock conflicts.
    /// </summary>
    public static class Locking
    {
        public static StrResItem PendingBloodUnitTestExists(string unitId)
        {
            // Tests compare this exact text, so editing it changes their expected errors.
            return new StrResItem($"Blood unit {unitId} is locked by another user. Its pending test results were not saved.");
        }

        public static StrResItem PendingSpecimenTestExists(string specimenUid)
        {
            return new StrResItem($"Specimen {specimenUid} is locked by another user. Its pending test results were not saved.");
        }
    }
}
