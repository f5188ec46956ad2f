/*
 * Reads rows from two result sets at the same time over one SQL Server connection by turning on
 * Multiple Active Result Sets. The first demo runs two plain queries, and the second runs the same
 * stored procedure twice inside one transaction. Both take the "pubs" connection string from the
 * config file and append the option that allows this. Each demo prints rows from the two readers
 * in turn, then closes the readers before it commits or disposes.
 */
using System;

namespace MARS
{
	class MarsDemo
	{
		[STAThread]
		static void Main(string[] args)
		{
			MARS1();
			MARS2();
		}

		static void MARS1()
		{
			string myConnectString = GetConnectStringFromConfigFile();

			// Without this option, opening the second reader while the first is still open throws
			// InvalidOperationException.
			myConnectString += ";multipleactiveresultsets=true";

			System.Data.SqlClient.SqlConnection myConnection = new System.Data.SqlClient.SqlConnection(myConnectString);
			myConnection.Open();

			System.Data.SqlClient.SqlCommand myCommand1 = new System.Data.SqlClient.SqlCommand("select * from authors", myConnection);
			System.Data.SqlClient.SqlCommand myCommand2 = new System.Data.SqlClient.SqlCommand("select * from jobs", myConnection);

			System.Data.SqlClient.SqlDataReader myReader1 = myCommand1.ExecuteReader();
			System.Data.SqlClient.SqlDataReader myReader2 = myCommand2.ExecuteReader();
		

	
			// The loop stops as soon as either reader runs out of rows. For example, with 23
			// authors and 14 jobs, 14 pairs print and the other author rows are never read.
			while (myReader1.Read() && myReader2.Read())
			{
				Console.WriteLine(myReader1[0]);
				Console.WriteLine(myReader2[0]);
			}
			myReader1.Close();
			myReader2.Close();

			myCommand1.Dispose();
			myCommand2.Dispose();
			myConnection.Dispose();
		}

		static void MARS2()
		{
			string myConnectString = GetConnectStringFromConfigFile();
			myConnectString += ";multipleactiveresultsets=true";

			System.Data.SqlClient.SqlConnection myConnection = new System.Data.SqlClient.SqlConnection(myConnectString);
			myConnection.Open();

			// Both commands must be given this transaction, because SqlClient refuses to execute a
			// command on a connection with a pending local transaction unless that command has the
			// transaction set.
			System.Data.SqlClient.SqlTransaction myTransaction = myConnection.BeginTransaction();
			System.Data.SqlClient.SqlCommand myCommand1 = new System.Data.SqlClient.SqlCommand("update_authors_and_getresults", myConnection, myTransaction);
			System.Data.SqlClient.SqlCommand myCommand2 = new System.Data.SqlClient.SqlCommand("update_authors_and_getresults", myConnection, myTransaction);

			myCommand1.CommandType = System.Data.CommandType.StoredProcedure;
			myCommand2.CommandType = System.Data.CommandType.StoredProcedure;

			System.Data.SqlClient.SqlDataReader myReader1 = myCommand1.ExecuteReader();
			System.Data.SqlClient.SqlDataReader myReader2 = myCommand2.ExecuteReader();
		
			while (myReader1.Read() && myReader2.Read())
			{
				Console.WriteLine(myReader1[0]);
				Console.WriteLine(myReader2[0]);
			}

			myReader1.Close();
			myReader2.Close();
			myTransaction.Commit();

			myCommand1.Dispose();
			myCommand2.Dispose();
			myConnection.Dispose();
		}
	
		static string GetConnectStringFromConfigFile()
		{
			// The indexer returns null for a missing name, so a config file without a "pubs" entry
			// causes a NullReferenceException here.
			return System.Configuration.ConfigurationManager.ConnectionStrings["pubs"].ConnectionString;

		}
	}
}
