using MFilesAPI;
using System.Linq;

namespace ConsultingPropertyCalculator
{
    public static class ObjIDDirectiveExtensions
    {
        /// <summary>
        /// Converts an IObjIDDirective to an MFilesAPI.ObjID structure if the directive specifies a valid object reference.
        /// </summary>
        /// <param name="directive">The object ID directive to convert.</param>
        /// <param name="objID">The output ObjID structure populated from the directive. Only valid if method returns true.</param>
        /// <returns>True if the directive contains valid object type and object IDs; otherwise false.</returns>
        public static bool TryGetObjID(this IObjIDDirective directive, out MFilesAPI.ObjID objID)
        {
            // A fresh ObjID is returned even on failure, so callers still get an object rather
            // than null, but it must only be used when the method returns true.
            objID = new MFilesAPI.ObjIDClass(); // initialize to avoid null warning EVEN IF we return false below...

            // Object type 0 is accepted while object ID 0 is not; negative type IDs and
            // non-positive object IDs are rejected.
            if (directive.ObjectTypeID < 0 || directive.ObjectID < 1)
                return false;
            objID.SetIDs(directive.ObjectTypeID, directive.ObjectID);

            return true;
        }
    }
}
