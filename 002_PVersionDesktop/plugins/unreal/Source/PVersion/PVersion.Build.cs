// PVersion for Unreal: the editor module's build rules.
using UnrealBuildTool;

public class PVersion : ModuleRules
{
	public PVersion(ReadOnlyTargetRules Target) : base(Target)
	{
		PCHUsage = PCHUsageMode.UseExplicitOrSharedPCHs;
		PrivateDependencyModuleNames.AddRange(new[] { "Core", "CoreUObject", "Engine", "Slate", "SlateCore", "ToolMenus", "HTTP", "Json" });
	}
}
