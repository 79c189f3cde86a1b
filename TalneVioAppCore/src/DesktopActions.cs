/*
 * Describes the tiles of the desktop application and the fixed web addresses behind some of them.
 * Cards is a list created once when the type is initialized, pairing each action with its title,
 * description, button label and icon file name. AllowedUrl maps exactly four actions to constant
 * addresses and returns null for every other action, so callers can tell actions that open a web
 * page from actions handled elsewhere.
 */
namespace TalneVio.App.Core;

/// <summary>
/// Title, Description and ButtonLabel hold Polish display text, and IconName is an image file name
/// such as "tile-scratch-cg.png".
/// </summary>
public sealed record DesktopCard(
    DesktopAction Action,
    string Title,
    string Description,
    string ButtonLabel,
    string IconName);

public static class DesktopApplicationModel
{
    // Fixed, non-configurable web destinations.
    public const string StudentPanelUrl = "https://panel.school-portal.example/";
    /// <summary>
    /// Like the other constants here, this cannot be changed through settings.
    /// </summary>
    public const string TechnicalSupportUrl = "https://sprawdz.school.example/";
    public const string AiPortalUrl = "https://ai.school.example/";
    public const string AppInventorUrl = "https://login.appinventor.mit.edu/codelogin";

    /// <summary>
    /// Any action not listed, including new enum values, yields null rather than a default address.
    /// </summary>
    public static string? AllowedUrl(DesktopAction action) => action switch
    {
        DesktopAction.StudentPanel => StudentPanelUrl,
        DesktopAction.TechnicalSupport => TechnicalSupportUrl,
        DesktopAction.AiPortal => AiPortalUrl,
        DesktopAction.AppInventor => AppInventorUrl,
        _ => null
    };

    /// <summary>
    /// The list holds seventeen cards, separated by blank lines into groups of four, four, four and
    /// five. Only four of these actions have an address in AllowedUrl. Two cards use the button
    /// label "Dostępne wkrótce", meaning available soon, instead of an action verb. Nothing in this
    /// type disables those two cards, so any such handling is up to the caller. Changing the order
    /// of entries changes the order in which callers enumerate the cards.
    /// </summary>
    public static IReadOnlyList<DesktopCard> Cards { get; } =
    [
        new DesktopCard(DesktopAction.MinecraftEducation, "Minecraft Education",
            "Uruchom aplikację lub pobierz oficjalny instalator", "Zainstaluj", "tile-minecraft.png"),
        new DesktopCard(DesktopAction.MinecraftCodeBuilder, "Minecraft Code Builder",
            "Twórz programy w MakeCode i łącz je bezpośrednio z Minecraft Education", "Uruchom", "tile-code-builder.png"),
        new DesktopCard(DesktopAction.OptimizeMinecraft, "Lepsza wydajność Minecrafta",
            "Ustaw optymalną jakość grafiki, zachowując pozostałe preferencje", "Optymalizuj", "tile-performance.png"),
        new DesktopCard(DesktopAction.RepairMinecraft, "Napraw Minecraft",
            "Zresetuj aplikację w celu usunięcia błędów logowania i działania", "Napraw", "tile-minecraft-repair.png"),

        new DesktopCard(DesktopAction.ScratchCg, "Scratch",
            "Otwórz Scratch Szkoły Przykładowej, wzbogacony o dodatkowe funkcje", "Otwórz", "tile-scratch-cg.png"),
        new DesktopCard(DesktopAction.ScratchJrCg, "ScratchJr",
            "Otwórz ScratchJr Szkoły Przykładowej, przeznaczony dla najmłodszych", "Otwórz", "tile-scratchjr-cg.png"),
        new DesktopCard(DesktopAction.RobloxStudio, "Roblox Studio",
            "Zainstaluj i uruchom Roblox Studio", "Uruchom", "tile-roblox-studio.png"),
        new DesktopCard(DesktopAction.StarterProject, "Projekt startowy",
            "Zaloguj się, aby pobrać projekt startowy najbliższej lekcji", "Pobierz starter", "tile-starter-project.png"),
        
        new DesktopCard(DesktopAction.VisualStudioCode, "Visual Studio Code",
            "Pobierz i uruchom Visual Studio Code dla C# / Python / www",
            "Dostępne wkrótce", "tile-vscode.png"),
        new DesktopCard(DesktopAction.MCreator, "MCreator",
            "Zainstaluj i uruchom MCreator 2025.3 do tworzenia modów Minecraft", "Zainstaluj", "tile-mcreator.png"),
        new DesktopCard(DesktopAction.AppInventor, "App Inventor",
            "Otwórz stronę App Inventor", "Otwórz", "tile-app-inventor.png"),
        new DesktopCard(DesktopAction.AiPortal, "Portal AI",
            "Przejdź do narzędzi AI przygotowanych dla uczniów i nauczycieli", "Otwórz portal AI", "tile-ai-portal.png"),

        new DesktopCard(DesktopAction.NetworkDrive, "Dysk Grupowy",
            "Pobieraj i wysyłaj pliki, aby wpółdzielić je z grupą",
            "Dostępne wkrótce", "tile-network-drive.png"),
        new DesktopCard(DesktopAction.RemoteAccess, "Zdalny dostęp",
            "Pobierz i uruchom AnyDesk, w celu łatwiejszego uzyskania pomocy od Działu Wsparcia",
            "Uruchom AnyDesk", "tile-remote-access.png"),
        new DesktopCard(DesktopAction.ConnectVirtualMachine, "Połącz z maszyną wirtualną",
            "Połącz się bezpiecznie ze zdalną maszyną przygotowaną do zajęć",
            "Połącz z maszyną", "tile-virtual-machine.png"),
        new DesktopCard(DesktopAction.StudentPanel, "Panel klienta",
            "Materiały powtórzeniowe, zadania dodatkowe oraz punkty i nagrody",
            "Przejdź do panelu", "tile-student-panel.png"),
        new DesktopCard(DesktopAction.TechnicalSupport, "Pomoc Techniczna",
            "Połącz się z klasą testową i uzyskaj pomoc (pon-pt 15:30-18:30)",
            "Uzyskaj wsparcie", "tile-test-class.png"),
    ];
}
