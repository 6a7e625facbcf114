/*
 * Declares a read-only pair of object type ID and object ID.
 */
namespace ConsultingPropertyCalculator
{
    public interface IObjIDDirective
    {
        int ObjectTypeID { get; }

        int ObjectID { get; }
    }
}
