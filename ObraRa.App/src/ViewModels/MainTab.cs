/*
 * Names the five main tabs; AfterEffects, being zero, is the default.
 */
namespace ObraRa.App.ViewModels;

public enum MainTab
{
    AfterEffects,
    Figma,
    Premiere,
    AI,
    Settings,
}
