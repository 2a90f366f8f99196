namespace LorrovexDb.Ram;

/// <summary>When a commit of rows held in memory counts as done; Buffered: once it is in memory.</summary>
public enum LorrovexCommitPersistenceMode
{
    Buffered,
}
