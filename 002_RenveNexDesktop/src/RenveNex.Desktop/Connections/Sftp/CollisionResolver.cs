namespace RenveNex.Desktop.Connections.Sftp;

/// <summary>
/// One name that already exists at the target, as put to the person deciding what to do.
/// </summary>
public sealed record CollisionQuestion(
    string Name,
    bool IncomingIsDirectory,
    bool ExistingIsDirectory,
    bool Local,
    FileFacts? New,
    FileFacts? Existing,
    int Remaining)
{
    public bool IsMerge => IncomingIsDirectory && ExistingIsDirectory;
}

/// <summary>
/// What's at the target before the transfer writes it: size and when it was last changed, which
/// is enough for someone reading the prompt to tell the two files apart.
/// </summary>
public sealed record FileFacts(long Size, DateTime Modified);

/// <summary>
/// What to do about one name that's already there, and whether to do the same for the rest.
/// </summary>
public sealed record CollisionAnswer(CollisionChoice Choice, bool ApplyToRest);

/// <summary>
/// Settles one name at a time. "Applying to the rest" after one prompt is just memory: once
/// settled, later names get the same choice without asking.
/// </summary>
public sealed class CollisionResolver
{
    private readonly Func<CollisionQuestion, Task<CollisionAnswer>>? _ask;
    private readonly CollisionPolicy _standing;

    private CollisionChoice? _settled;

    public CollisionResolver(Func<CollisionQuestion, Task<CollisionAnswer>>? ask, CollisionPolicy standing)
    {
        _ask = ask;
        _standing = standing;
    }

    public async Task<CollisionChoice> ResolveAsync(CollisionQuestion question)
    {
        if (_settled is { } again)
        {
            return again;
        }

        if (_ask is null)
        {
            return Without(_standing);
        }

        CollisionAnswer answer = await _ask(question).ConfigureAwait(false);

        // Cancel is remembered whether or not it was asked to be, so the remaining names aren't
        // put to the person one prompt at a time.
        if (answer.ApplyToRest || answer.Choice == CollisionChoice.Cancel)
        {
            _settled = answer.Choice;
        }

        return answer.Choice;
    }

    /// <summary>
    /// The choice that stands in for an answer when there's nobody to ask: overwrite or skip as
    /// the policy says, and rename otherwise.
    /// </summary>
    public static CollisionChoice Without(CollisionPolicy policy) => policy switch
    {
        CollisionPolicy.Overwrite => CollisionChoice.Overwrite,
        CollisionPolicy.Skip => CollisionChoice.Skip,
        _ => CollisionChoice.Rename,
    };
}
