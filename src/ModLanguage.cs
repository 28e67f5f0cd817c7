/*
 * Languages the mod supports, each with a fixed numeric value.
 */
namespace HostEventsChat;

public enum ModLanguage
{
    Russian = 0,
    English = 1,
}
