/*
 * Outcomes of a timezone lookup; Atlas's default returns TZR_TableNotFound.
 */
namespace RalreVia.AcsAtlas;

public enum TimezoneLookupResult
{
    TZR_OK,
    TZR_DuplicatePlace,
    TZR_PlaceNotFound,
    TZR_TableNotFound
}
