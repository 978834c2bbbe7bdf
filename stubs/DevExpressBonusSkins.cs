// Stand-in for DevExpress's bonus skins: DevExpress is commercial and no registry here serves it.
// There is nothing to register the skins against, so Register() does nothing.
namespace DevExpress.UserSkins
{
	public static class BonusSkins
	{
		public static void Register()
		{
		}
	}
}
