/*
 * Wraps a ProjectSetting with account and server flags for project lists; Detail joins port, user
 * and local root with middle dots.
 */
using PVersion.Desktop.Services;

namespace PVersion.Desktop.ViewModels;

/// <summary>Proje seçeneği (hesap/sunucu durumuyla birlikte).</summary>
public sealed record ProjectItem(ProjectSetting Setting, bool AccountExists, bool ServerRunning)
{
    public string Name => Setting.Name;
    public string Detail => $"{Setting.Port} · {Setting.User} · {Setting.LocalRoot}";
    public string OrgId { get; init; } = "";
}
