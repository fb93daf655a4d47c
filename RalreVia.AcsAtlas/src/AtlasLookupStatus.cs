/*
 * Possible states of an atlas place and timezone lookup.
 */
namespace RalreVia.AcsAtlas;

public enum AtlasLookupStatus
{
    AtlasLookup_StatusUnknown,
    AtlasLookup_Required,
    AtlasLookup_Succeeded,
    AtlasLookup_PlaceFailed,
    AtlasLookup_TZFailed
}
