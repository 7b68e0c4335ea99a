// Stands in for the licence key verifier, which is not in the code: it refuses every key, so
// nothing passes the licence check and no key is made.
namespace DallaNo
{
	static partial class Registration
	{
		public static eVerifyResult verifyAndWrite(string user, string license) => eVerifyResult.Invalid;
	}
}
