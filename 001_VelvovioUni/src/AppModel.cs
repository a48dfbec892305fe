/*
 * Declares AppModel, a class with no state and only an empty public constructor.
 */
namespace Velvovio.Uni
{
	public class AppModel
    {
        #region Constructors

        public AppModel()
        {
        }

        #endregion
    }
}
