/*
 * Defines three notice kinds; Success, being zero, is the default value.
 */
namespace ObraRa.App.ViewModels;

public enum NoticeKind
{
    Success,
    Error,
    Info,
}
