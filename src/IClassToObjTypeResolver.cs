/*
 * Declares a lookup from class ID to object type ID, nullable result.
 */
namespace ConsultingPropertyCalculator
{
    public interface IClassToObjTypeResolver
    {
        int? GetObjTypeOfClass(int classId);
    }
}
