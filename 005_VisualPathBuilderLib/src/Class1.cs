/*
 * Declares an empty public class in the library's root namespace; it has no members.
 */
using VisualPathBuilderLib.Store;
using VisualPathBuilderLib.Utils;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.X509;
using VisualPathBuilderLib.Results;

namespace VisualPathBuilderLib  
{
    public class Class1
    {        
    }
}
