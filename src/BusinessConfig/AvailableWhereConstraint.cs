namespace Quaretix.InShop.BusinessLayer.BusinessConfig
{
    /// <summary>
    /// A WHERE constraint that a query makes available to its filters
    /// </summary>
    public abstract class AvailableWhereConstraint
    {
    }
}
