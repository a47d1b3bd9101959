namespace CALRAZO.VNA
{
    /// <summary>
    /// Driver for the CAT analyzers, which take the E5071C command set.
    /// </summary>
    public class CatDevice : E5071C
    {
    }
}
