/*
 * Declares an empty public class with no members in the infrastructure namespace.
 */
namespace QuavoTix.Infrastructure;

public class Class1
{
}
