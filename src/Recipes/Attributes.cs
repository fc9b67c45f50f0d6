/*
 * Five static classes each run a fixed, ordered list of statements against the Database passed in.
 * Every statement text is fetched from ResourceStrings by a numeric key, and null is passed as the
 * second argument of Execute. No class keeps state or reads a result. Nothing in this file links
 * the five methods, so callers decide the order in which they run. There is no error handling, so
 * an Execute call that throws stops the rest of its method and the exception reaches the caller.
 */
namespace Recipes;

/// <summary>
/// Runs twenty-five statements in the order written. If a later one throws, the earlier ones have
/// already been executed, so running the method again after a failure repeats them.
/// </summary>
internal class FirstFieldRegistrar
{ public static void RegisterFields( Database database )
  { database.Execute( ResourceStrings.Lookup( 28112 ), null );
    database.Execute( ResourceStrings.Lookup( 30851 ), null );
    database.Execute( ResourceStrings.Lookup( 30060 ), null );
    database.Execute( ResourceStrings.Lookup( 101683 ), null );
    database.Execute( ResourceStrings.Lookup( 101235 ), null );
    database.Execute( ResourceStrings.Lookup( 109308 ), null );
    database.Execute( ResourceStrings.Lookup( 107013 ), null );
    database.Execute( ResourceStrings.Lookup( 106559 ), null );
    database.Execute( ResourceStrings.Lookup( 114448 ), null );
    database.Execute( ResourceStrings.Lookup( 113838 ), null );
    database.Execute( ResourceStrings.Lookup( 113314 ), null );
    database.Execute( ResourceStrings.Lookup( 112685 ), null );
    database.Execute( ResourceStrings.Lookup( 112044 ), null );
    database.Execute( ResourceStrings.Lookup( 118489 ), null );
    database.Execute( ResourceStrings.Lookup( 119079 ), null );
    database.Execute( ResourceStrings.Lookup( 126862 ), null );
    database.Execute( ResourceStrings.Lookup( 126349 ), null );
    database.Execute( ResourceStrings.Lookup( 124485 ), null );
    database.Execute( ResourceStrings.Lookup( 124321 ), null );
    database.Execute( ResourceStrings.Lookup( 66195 ), null );
    database.Execute( ResourceStrings.Lookup( 73540 ), null );
    database.Execute( ResourceStrings.Lookup( 73718 ), null );
    database.Execute( ResourceStrings.Lookup( 73068 ), null );
    database.Execute( ResourceStrings.Lookup( 72958 ), null );
    database.Execute( ResourceStrings.Lookup( 72857 ), null );
  }
}
/// <summary>
/// Runs ten statements top to bottom. The method returns nothing that says which of them ran.
/// </summary>
internal class SecondFieldRegistrar
{ public static void RegisterFields( Database database )
  { database.Execute( ResourceStrings.Lookup( 20822 ), null );
    database.Execute( ResourceStrings.Lookup( 20647 ), null );
    database.Execute( ResourceStrings.Lookup( 28527 ), null );
    database.Execute( ResourceStrings.Lookup( 28478 ), null );
    database.Execute( ResourceStrings.Lookup( 25373 ), null );
    database.Execute( ResourceStrings.Lookup( 25269 ), null );
    database.Execute( ResourceStrings.Lookup( 24902 ), null );
    database.Execute( ResourceStrings.Lookup( 24846 ), null );
    database.Execute( ResourceStrings.Lookup( 25043 ), null );
    database.Execute( ResourceStrings.Lookup( 28697 ), null );
  }
}
/// <summary>
/// Runs four statements in the same pattern: each text comes from ResourceStrings and is executed
/// with a null second argument.
/// </summary>
internal class ThirdFieldRegistrar
{ public static void RegisterFields( Database database )
  { database.Execute( ResourceStrings.Lookup( 28867 ), null );
    database.Execute( ResourceStrings.Lookup( 100424 ), null );
    database.Execute( ResourceStrings.Lookup( 100377 ), null );
    database.Execute( ResourceStrings.Lookup( 109901 ), null );
  }
}
/// <summary>
/// Runs eight statements in a fixed order. A statement inserted into this list runs at the position
/// where it is placed.
/// </summary>
internal class FourthFieldRegistrar
{ public static void RegisterFields( Database database )
  { database.Execute( ResourceStrings.Lookup( 70456 ), null );
    database.Execute( ResourceStrings.Lookup( 70636 ), null );
    database.Execute( ResourceStrings.Lookup( 70208 ), null );
    database.Execute( ResourceStrings.Lookup( 70157 ), null );
    database.Execute( ResourceStrings.Lookup( 70350 ), null );
    database.Execute( ResourceStrings.Lookup( 69913 ), null );
    database.Execute( ResourceStrings.Lookup( 82756 ), null );
    database.Execute( ResourceStrings.Lookup( 82203 ), null );
  }
}
/// <summary>
/// The shortest of the five methods: it runs two statements in order.
/// </summary>
internal class FifthFieldRegistrar
{ public static void RegisterFields( Database database )
  { database.Execute( ResourceStrings.Lookup( 90853 ), null );
    database.Execute( ResourceStrings.Lookup( 97453 ), null );
  }
}
