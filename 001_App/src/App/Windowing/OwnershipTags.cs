/*
 * Holds four lowercase ownership tag strings; as const fields their values are compiled into
 * callers.
 */
namespace App.Windowing;

public static class OwnershipTags
{
    public const string OursTag = "ours";

    public const string ThirdPartyTag = "third_party";

    public const string WestwoodRequiredTag = "westwood_required";

    public const string PlayerOwnedTag = "player_owned";
}
