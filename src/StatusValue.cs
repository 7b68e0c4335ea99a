/*
 * A keyed status string published on the UI thread through the event aggregator; the instance
 * itself is the message.
 */
using Caliburn.Micro;

namespace DallaNo
{
	class StatusValue
	{
		public StatusValue( string key ) { this.key = key; value = null; }
		/// <summary>
		/// Creates a fresh instance on each call, unlike the instance overloads, which republish
		/// this object.
		/// </summary>
		public static void publish( string key, string val )
		{
			var evt = new StatusValue(key);
			evt.value = val;
			IoC.Get<IEventAggregator>().PublishOnUIThreadAsync(evt);
		}

		public void publish( string val )
		{
			value = val;
			IoC.Get<IEventAggregator>().PublishOnUIThreadAsync(this);
		}
		public void publish( string fmt, params object[] args )
		{
			publish(string.Format(fmt, args));
		}
		/// <summary>
		/// Publishes a null value under the same key.
		/// </summary>
		public void clear() { publish(null); }
		public readonly string key;
		public string value { get; private set; }
	}
}
