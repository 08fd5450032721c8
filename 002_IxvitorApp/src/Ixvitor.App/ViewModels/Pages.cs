namespace Ixvitor.App.ViewModels;

/// <summary>The nine destinations.</summary>
public enum Page { Overview, Maps, Build, Visio, Dependencies, Log, Performance, License, Settings }
public enum BuildStep { Select, Review, Preview, Write }

public enum VisioStep { Open, Match, Preview, Write }

public enum LoginOutcome { NotSent, SentAndFailed, Success }

public enum Highlight { Parent, Child }
