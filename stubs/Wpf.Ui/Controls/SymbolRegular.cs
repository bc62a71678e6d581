// Stand-in for the WPF-UI package (Wpf.Ui), written from the calls of TeldeVia's WPF program,
// because the package is not served here.
namespace Wpf.Ui.Controls;

/// <summary>
/// The icons the program uses. Each value is the code point of a look-alike glyph in the Windows
/// icon font (Segoe Fluent Icons / Segoe MDL2 Assets) that <see cref="SymbolIcon" /> draws.
/// </summary>
public enum SymbolRegular
{
    AnimalCatPaw24 = 0xE734,
    ArchiveMultiple24 = 0xE8B7,
    ArchiveOff24 = 0xE7B8,
    Checkmark20 = 0xE73E,
    Checkmark24 = 0xE73E,
    ChevronLeft20 = 0xE76B,
    Cloud32 = 0xE753,
    CloudArrowUp24 = 0xE898,
    ComputerProhibited24 = 0xE7F4,
    DataArea24 = 0xE9D2,
    DataBarVertical24 = 0xE9F9,
    Database16 = 0xE8F1,
    Database24 = 0xE8F1,
    Desktop20 = 0xE7F4,
    Dismiss24 = 0xE711,
    DismissCircle24 = 0xE783,
    Document24 = 0xE8A5,
    DocumentOnePageMultiple24 = 0xE7C3,
    Fluent24 = 0xE71D,
    HardDrive32 = 0xEDA2,
    Info24 = 0xE946,
    Library48 = 0xE8F1,
    Mail24 = 0xE715,
    PersonLock24 = 0xE72E,
    Prohibited20 = 0xE733,
    QuestionCircle24 = 0xE9CE,
    SaveEdit20 = 0xE74E,
    Server16 = 0xEDA2,
    Stop16 = 0xE71A,
    TaskListLtr24 = 0xE8FD,
    Warning24 = 0xE7BA,
    WeatherSunny32 = 0xE706,
    WindowDevTools32 = 0xEC7A,
}
