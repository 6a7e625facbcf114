/*
 * Names three kinds of property value, which take the default ordinals zero to two.
 */
namespace ConsultingPropertyCalculator
{
    public enum PropertyValueType
    {
        Constant,
        Dynamic,
        PointToCurrentObject
    }
}
