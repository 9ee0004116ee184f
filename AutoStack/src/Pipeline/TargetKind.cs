namespace AutoStack.Pipeline;

/// <summary>Tipo di bersaglio: rilevamento automatico, pianeta oppure superficie.</summary>
public enum TargetKind { Auto, Planet, Surface }
