/*
 * SQLite row type holding a single version string. It declares no primary key.
 */
using System;
using SQLite.Net;
using SQLite.Net.Attributes;

namespace Jalvotec.Core
{
	[SQLiteTuple]
	public class VersionRecord
	{
		public string Version { get; set; }
	}
}
