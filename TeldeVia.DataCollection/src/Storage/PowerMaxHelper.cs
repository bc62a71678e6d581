/*
 * Grades collection results for a whole PowerMax array and for each command.
 */
namespace TeldeVia.DataCollection.Storage;

internal enum PowerMaxArrayState
{
    Collected,
    PartlyCollected,
    NotCollected
}

internal enum PowerMaxCommandState
{
    Succeeded,
    NotApplicable,
    Failed,
    CollectedAsTextOnly
}
