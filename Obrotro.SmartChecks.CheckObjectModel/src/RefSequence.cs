namespace Obrotro.SmartChecks.CheckObjectModel
{
    /// <summary>
    /// An ordered list of references.
    /// </summary>
    public class RefSequence : Sequence<Reference>
    {
    }
}
