/*
 * Enums naming the app's pages, the three possible results of a login attempt, and parent-or-child
 * highlight roles.
 */
namespace Ixvitor.App.ViewModels;

/// <summary>The nine destinations.</summary>
public enum Page { Overview, Maps, Build, Visio, Dependencies, Log, Performance, License, Settings }
public enum LoginOutcome { NotSent, SentAndFailed, Success }

public enum Highlight { Parent, Child }
