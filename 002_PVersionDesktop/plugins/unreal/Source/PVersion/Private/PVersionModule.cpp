// PVersion for Unreal: a PVersion section in the editor's Tools menu that asks the PVersion app running on this
// computer to get the latest files, send what changed or show the project. The app answers on 127.0.0.1; where and
// with which token is in bridge.json in the app's settings folder.
#include "Modules/ModuleManager.h"
#include "ToolMenus.h"
#include "HttpModule.h"
#include "Interfaces/IHttpRequest.h"
#include "Interfaces/IHttpResponse.h"
#include "GenericPlatform/GenericPlatformHttp.h"
#include "Dom/JsonObject.h"
#include "Serialization/JsonReader.h"
#include "Serialization/JsonSerializer.h"
#include "Misc/FileHelper.h"
#include "Misc/Paths.h"
#include "Misc/MessageDialog.h"
#include "HAL/PlatformMisc.h"
#include "HAL/PlatformProcess.h"

static FString BridgeFile()
{
#if PLATFORM_WINDOWS
	const FString Base = FPlatformMisc::GetEnvironmentVariable(TEXT("APPDATA"));
#else
	FString Base = FPlatformMisc::GetEnvironmentVariable(TEXT("XDG_CONFIG_HOME"));
	if (Base.IsEmpty()) Base = FPaths::Combine(FPlatformProcess::UserHomeDir(), TEXT(".config"));
#endif
	return FPaths::Combine(Base, TEXT("PVersion"), TEXT("bridge.json"));
}

static void Call(const FString& Verb, const FString& Method, const FString& Body, const FString& Query = FString())
{
	FString Text;
	TSharedPtr<FJsonObject> Discovery;
	if (!FFileHelper::LoadFileToString(Text, *BridgeFile())
		|| !FJsonSerializer::Deserialize(TJsonReaderFactory<>::Create(Text), Discovery) || !Discovery.IsValid())
	{
		FMessageDialog::Open(EAppMsgType::Ok, FText::FromString(TEXT("PVersion uygulamas\u0131na ula\u015f\u0131lamad\u0131.")));
		return;
	}
	const FString Project = FPaths::ConvertRelativePathToFull(FPaths::GetProjectFilePath());
	TSharedRef<IHttpRequest, ESPMode::ThreadSafe> Request = FHttpModule::Get().CreateRequest();
	Request->SetURL(FString::Printf(TEXT("http://127.0.0.1:%d/%s?project=%s%s"), Discovery->GetIntegerField(TEXT("port")),
		*Verb, *FGenericPlatformHttp::UrlEncode(Project), *Query));
	Request->SetVerb(Method);
	Request->SetHeader(TEXT("X-PVersion-Token"), Discovery->GetStringField(TEXT("token")));
	Request->SetHeader(TEXT("Content-Type"), TEXT("application/json"));
	if (Method == TEXT("POST")) Request->SetContentAsString(Body);
	Request->SetTimeout(1800);
	Request->OnProcessRequestComplete().BindLambda([](FHttpRequestPtr, FHttpResponsePtr Response, bool bConnected)
	{
		FString Message = TEXT("PVersion uygulamas\u0131na ula\u015f\u0131lamad\u0131.");
		TSharedPtr<FJsonObject> Reply;
		if (bConnected && Response.IsValid()
			&& FJsonSerializer::Deserialize(TJsonReaderFactory<>::Create(Response->GetContentAsString()), Reply) && Reply.IsValid()
			&& !Reply->TryGetStringField(TEXT("message"), Message))
		{
			Reply->TryGetStringField(TEXT("error"), Message);
		}
		UE_LOG(LogTemp, Display, TEXT("PVersion: %s"), *Message);
		if (!Message.IsEmpty()) FMessageDialog::Open(EAppMsgType::Ok, FText::FromString(Message));
	});
	Request->ProcessRequest();
}

class FPVersionModule : public IModuleInterface
{
public:
	virtual void StartupModule() override
	{
		UToolMenus::RegisterStartupCallback(FSimpleMulticastDelegate::FDelegate::CreateLambda([]()
		{
			FToolMenuSection& Section = UToolMenus::Get()->ExtendMenu("LevelEditor.MainMenu.Tools")
				->FindOrAddSection("PVersion", FText::FromString(TEXT("PVersion")));
			auto Add = [&Section](const FName Name, const TCHAR* Label, TFunction<void()> Act)
			{
				Section.AddMenuEntry(Name, FText::FromString(Label), FText(), FSlateIcon(),
					FUIAction(FExecuteAction::CreateLambda(MoveTemp(Act))));
			};
			Add("PVersionPull", TEXT("G\u00fcncel al"), [] { Call(TEXT("pull"), TEXT("POST"), FString()); });
			Add("PVersionSend", TEXT("G\u00f6nder"), [] { Call(TEXT("send"), TEXT("POST"), TEXT("{\"description\":\"\",\"files\":[],\"incomplete_ok\":false}")); });
			Add("PVersionFocus", TEXT("PVersion'da g\u00f6ster"), [] { Call(TEXT("focus"), TEXT("POST"), FString(), TEXT("&tab=changes")); });
			Add("PVersionStatus", TEXT("Durum"), [] { Call(TEXT("status"), TEXT("GET"), FString()); });
		}));
	}
};

IMPLEMENT_MODULE(FPVersionModule, PVersion)
