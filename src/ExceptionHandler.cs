using System;
using System.Reflection;

namespace DallaNo
{
	static class ExceptionHandler
	{
		/// <summary>
		/// The message of the exception, looking through the wrappers that tasks and reflection add.
		/// </summary>
		public static string errorMessage(Exception ex)
		{
			while ((ex is AggregateException || ex is TargetInvocationException) && ex.InnerException != null)
				ex = ex.InnerException;
			return ex.Message;
		}
	}
}
