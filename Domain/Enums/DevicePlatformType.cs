/*
 * Platforms a push subscription can name; Browser is the only one.
 */
namespace CustomerDashboard.Domain.Enums;

public enum DevicePlatformType
{
    Browser
}
