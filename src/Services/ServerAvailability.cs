/*
 * Game server state; Unknown without a status address or boolean "online".
 */
namespace SelsaTor.Services;

public enum ServerAvailability
{
    Unknown,
    Online,
    Offline
}
