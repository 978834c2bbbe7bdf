// Stand-in for the sign-in service: it signs in the local account that User.xml (beside the program) describes,
// and answers later from another thread, as the service would.
using System;
using System.IO;
using System.Threading;
using System.Xml;

namespace L2.Business.AccountManagement
{
	public interface IUpdate
	{
		bool LogonStatus { get; }
		string Status { get; }
	}

	public delegate void UserManagerUpdate(IUpdate update);

	public class UserManager : IUpdate, IDisposable
	{
		public const string USER_FILE = "User.xml";
		private readonly XmlElement _user;
		private readonly Timer _answer;

		public UserManager(UserManagerUpdate callback)
		{
			var doc = new XmlDocument();
			doc.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, USER_FILE));
			_user = doc.DocumentElement;
			_answer = new Timer(state =>
			{
				callback(this);
				UpdateEvent?.Invoke(this);
			}, null, 500, Timeout.Infinite);
		}

		public event UserManagerUpdate UpdateEvent;

		public bool LogonStatus => _user.GetAttribute("LogonStatus") == "true";
		public string UserName => _user.GetAttribute("UserName");
		public string Status => (LogonStatus ? "Logged in as " : "Logged out: ") + UserName;
		public bool IsBetInputUser => _user.GetAttribute("BetInputUser") == "true";
		public bool IsBrightpoolUser => _user.GetAttribute("BrightpoolUser") == "true";

		public bool HasFeature(string name)
		{
			return _user.SelectSingleNode("Feature[.='" + name + "']") != null;
		}

		public void Dispose()
		{
			_answer.Dispose();
		}
	}
}
