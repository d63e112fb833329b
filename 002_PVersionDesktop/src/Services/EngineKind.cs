namespace PVersion.Desktop.Services;

/// <summary>The game engine a project folder belongs to, as <see cref="Engine.Detect"/> finds it.</summary>
public enum EngineKind { None, Unreal, Unity }
