/*
 * Holds search settings tied to one NutritionLabel owner. The owner is fixed at construction and
 * read-only. The other values are plain settable properties with no validation, and MinServings
 * and MaxRating accept null as well as numbers.
 */
namespace Recipes;

public class SearchCriteria
{
    private readonly NutritionLabel _owner;
    private int? _minServings;

    private string _keyword;

    private bool _includeDrafts;

    private Fraction _sortOrder;

    private string _selectedKey;

    private double? _maxRating;

    public NutritionLabel Owner
    {
        get { return _owner; }
    }

    public int? MinServings
    {
        get { return _minServings; }
        set { _minServings = value; }
    }

    public string Keyword
    {
        get { return _keyword; }
        set { _keyword = value; }
    }

    public bool IncludeDrafts
    {
        get { return _includeDrafts; }
        set { _includeDrafts = value; }
    }

    public Fraction SortOrder
    {
        get { return _sortOrder; }
        set { _sortOrder = value; }
    }

    public string SelectedKey
    {
        get { return _selectedKey; }
        set { _selectedKey = value; }
    }

    public double? MaxRating
    {
        get { return _maxRating; }
        set { _maxRating = value; }
    }

    public SearchCriteria(NutritionLabel owner)
    {
        this._owner = owner;
    }
}
