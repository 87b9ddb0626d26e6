/*
 * Declares the contract a text-message provider meets (login, usage, history, address book,
 * sending) and the plain data classes passed through it, including a message as a sender,
 * recipients and ready-cut pages.
 */
using System;
using System.Net;

namespace SolvaVo.App.FreeSMS
{
	interface ISMSProvider
	{
		void ShowAboutDialog();
		void ShowSettingsDialog();
		WebProxy TheProxy { get; set; }
		int BytesPerPage { get; }
		bool SupportsHistory { get; }
		bool SupportsAddressBook { get; }
		string Name { get; }
		Contact[] GetAddressBook();
		SentHistory[] GetHistories();
		void Login(string id, string password);
		AccountStatistics GetStatus();
		/// <summary>
		/// Pages are expected to be cut already to BytesPerPage, as Program does with CutIntoPages.
		/// </summary>
		void Send(SMS package);
	}

	class SMS
	{
		public string MyNumber;
		public string[] Recipients;
		public string[] Pages;
	}

	class SentHistory
	{
		public string ID, Message, Status;
		public string[] Recipients;
		public DateTime Sent;
	}

	class Contact
	{
	}

	enum AccountStatisticsType
	{
		Monthly
	}

	class AccountStatistics
	{
		public AccountStatisticsType ServerType;
		public string UserName;
		public int Used, Max;
	}

	class LoginException : Exception
	{
	}
}
