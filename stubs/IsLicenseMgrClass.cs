// Stand-in for the IsLicenseDotNet licence manager, which these machines lack.
// It checks no key and always refuses: every key is reported invalid.
namespace IsLicenseDotNet
{
	public class IsLicenseMgrClass
	{
		private string product = "";

		public void DefineProduct(int id, string name, int flags, int reserved, string code, string guid)
		{
			product = name;
		}

		public string ValidateLicense(string key)
		{
			return "no licence server: " + product + " key refused";
		}

		public int GetStatus()
		{
			return 8;
		}
	}
}
