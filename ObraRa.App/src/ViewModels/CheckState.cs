/*
 * Defines four check states; Ok, being zero, is the default value.
 */
namespace ObraRa.App.ViewModels;

public enum CheckState
{
    Ok,
    Attention,
    Idle,
    Working,
}
