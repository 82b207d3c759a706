/*
 * Empty class with a public default constructor and no state or behaviour.
 */
namespace melvania.sc.SurphBridge.SLSupport
{
	public class AsyncTask
	{
		public AsyncTask()
		{}
	}
}
