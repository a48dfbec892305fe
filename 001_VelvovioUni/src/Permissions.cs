/*
 * Declares Permissions, a class with no members beyond an empty public constructor.
 */
namespace Velvovio.Uni
{
    public class Permissions
	{
		#region Constructors

		public Permissions()
		{
		}

        #endregion
    }
}
