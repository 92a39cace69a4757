/*
 * Five distinct integer constants, 1 to 5, one per data format name; the class has no other state
 * or behaviour.
 */
namespace CMSViewer.Types
{
    public class DataTypes
    {
        public const int B64_DATA = 1;
        public const int HEX_DATA = 2;
        public const int UTF8_DATA = 3;
        public const int BIN_DATA = 4;
        public const int ASN1_DATA = 5;

        public DataTypes()
        {
        }

    }
}
