/*
 * Declares an empty public class whose constructor does nothing.
 */
namespace QuavoTix.Core
{
    public class Class1{
        public Class1() { 
        }
    }
}
