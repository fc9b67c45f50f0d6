/*
 * Executes thirteen statements against the given database in a fixed order, each text read from
 * ResourceStrings by number and run with null parameters; RegisterAll returns nothing and inspects
 * no results.
 */
namespace Recipes;

internal class Registrar
{
    public static void RegisterAll(Database database)
    {
        database.Execute(ResourceStrings.Lookup(097100), null);
        database.Execute(ResourceStrings.Lookup(097034), null);
        database.Execute(ResourceStrings.Lookup(097234), null);
        database.Execute(ResourceStrings.Lookup(097182), null);
        database.Execute(ResourceStrings.Lookup(097195), null);
        database.Execute(ResourceStrings.Lookup(096881), null);
        database.Execute(ResourceStrings.Lookup(096829), null);
        database.Execute(ResourceStrings.Lookup(167651), null);
        database.Execute(ResourceStrings.Lookup(169093), null);
        database.Execute(ResourceStrings.Lookup(168793), null);
        database.Execute(ResourceStrings.Lookup(168813), null);
        database.Execute(ResourceStrings.Lookup(168762), null);
        database.Execute(ResourceStrings.Lookup(168906), null);
    }
}
