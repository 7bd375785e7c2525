/*
 * Defines the JSON request shapes that the table endpoints bind to, and four POST actions that
 * each run one MySQL query on the controller's shared conn connection. Each action parses its body
 * with TWebUtil.RequestJson, builds SQL from request fields, reads only the first row, and returns
 * it as a string array, usually serialized with Jil, or Ok(null) when there is no row.
 * SearchOnField and SearchOnCode share one pattern: the length of the escaped Sql text picks how
 * the query is assembled, and one named parameter is appended to the caller's list. Any exception
 * is turned into a response by e.Result().
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using Jil;
using TLibs;
using TWebApi;
using MySql.Data.MySqlClient;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Drawing.Imaging;
using System.Web;
using System.Web.Hosting;
using System.Data;

namespace QueueServer.Controllers {
	public partial class TableController : ApiController {

		public partial class RequestUpdateFields {
		}
		public partial class RequestUpdateField {
			public string Field;
			public int columnField;
			public string ListId;
		}
		/// <summary>
		/// Delete request: Id and Cond pick the rows, TranTables and TranCond give the related
		/// tables, and UserId, UserType, ActForm and ActInfo describe the acting user.
		/// </summary>
		public class RequestDeleteRecord {
			public string TableName;
			public string TranTables;
			public string TranCond;
			public uint Id;
			public string Cond;
			public byte BeforeDelete;
			public byte ExecAfter;
			public RequestParam[] ExecPars;
			public uint UserId;
			public byte UserType;
			public byte ActForm;
			public string ActInfo;
		}
		public class RequestNewTranId {
			public string TranTable;
			public byte TranType;
			public string TranField;
			public uint TranNo;
			public string StationField;
			public ushort StationId;
			public ushort User;
		}

		public class RequestNewTranNo {
			public string TranTable;
			public byte TranType;
			public string TranField;
			public string StationField;
			public ushort StationId;
			public ushort User;
		}

		public class RequestTranExist {
			public string Field;
			public string TranTables;
			public string Cond;
			public uint Id;
		}

		/// <summary>
		/// The Sql text arrives as raw bytes, not a string, and is paired with its own parameter
		/// list.
		/// </summary>
		public class RequestQuery {
			public byte[] Sql;
			public RequestParam[] Pars;

		}

		public class RequestQueryProgress {
			public byte[] Sql;
			public RequestParam[] Pars;
			public int ProgressId;
		}

		public class RequestIdFromField {
			public string TableName;
			public string Field;
			public string Value;
		}

		public class RequestFieldFromId {
			public string TableName;
			public string Field;
			public uint Id;
		}

		public class RequestFieldsFromId {
			public string TableName;
			public string Fields;
			public uint Id;
		}

		public class RequestIdCheckExist {
			public string Table;
			public string Cond;
		}

		public class RequestIdName {
			public string TableName;
			public string Name;
			public bool AutoCode;
		}

		/// <summary>
		/// Multiple, ExecAfter and ExecPar are byte and short flags that tune the non-query, next
		/// to the same user fields as the delete request.
		/// </summary>
		public class RequestNonQuery {
			public byte[] Sql;
			public RequestParam[] Pars;
			public byte Multiple;
			public byte ExecAfter;
			public Int16 ExecPar;
			public uint UserId;
			public byte UserType;
			public byte ActForm;
			public string ActInfo;
		}

		public class RequestRetrieveFile {
			public string SaveFolder;
			public string Database;
			public string ImageTable;
			public uint ImageId;
			public string FileName;
		}

		public class RequestMarkValue {
			public string TableName;
			public string Field;
			public byte Value;
			public string UserField;
			public UInt16 User;
			public UInt32[] IdArr;
		}

		public class RequestMarkTime {
			public string TableName;
			public string Field;
			public string UserField;
			public UInt16 User;

			public IdCheckedRec[] Items;
		}

		public class RequestCountSubAccts {
			public string TableName;
			public UInt16 Parent;
		}

		public class RequestSaveSignatories {
			public UInt32 UserId;
			public byte UserType;
			public byte ActForm;

			public string[][] Data;
		}

		public class RequestGetSignatories {
			public UInt32 UserId;
			public byte UserType;
			public byte ActForm;
		}

		public class RequestNewCode {
			public string TableName;
			public string Prefix;
			public byte Digits;
			public string Cond;
		}


		/// <summary>
		/// Returns the server version, the database the connection is currently using, and the
		/// configured TApp.Database, so the caller can compare the last two.
		/// </summary>
		[HttpPost]
		public async Task<IHttpActionResult> QueryVerify() {
			try {
				await Task.CompletedTask;

				using (MySqlDataReader dr = TSqlMy.SqlDataReader(conn, "SELECT VERSION(),DATABASE()")) {
					if (dr.IsFirst()) {
						string[] r = new string[3];
						r[0] = TFunc.Str(dr.GetString(0).TrimEnd());
						r[1] = TFunc.Str(dr.GetString(1).TrimEnd());
						r[2] = TApp.Database;
						return Ok<string[]>(r);
					}
				}
				// No row from the version query gives a null body rather than an error.
				return Ok<object>(null);
			} catch (Exception e) {
				return e.Result();
			}
		}

		[HttpPost]
		public async Task<IHttpActionResult> SearchPassword() {
			try {
				RequestLoginData request = await TWebUtil.RequestJson<RequestLoginData>(Request);

				// Program.UserSql is indexed by Select and invoked to get the base table
				// expression; an Employee select also appends the quoted TableName to it.
				string sql = Program.UserSql[request.Select]();
				if (request.Select == (byte)CardType.Employee)
					sql += TConnection.Quote(request.TableName);
				// The base expression appears both after FROM and as the qualifier in the join
				// condition, so it must be something that can be written in both places.
				sql = "SELECT Id,Password,PinCode,`" + TApp.Database + "`.autho.Role,`" + TApp.Database + "`.autho.Password FROM " + sql + " LEFT JOIN `" + TApp.Database + "`.autho ON " + sql + "." + TConnection.Quote(request.PpField) + "=`" + TApp.Database + "`.autho.Id WHERE " + TConnection.Quote(request.Cond) + "=?cond";

				using (MySqlDataReader dr = TSqlMy.SqlDataReader(conn, sql, new MySqlParameter[] { new MySqlParameter("cond", request.Cc), new MySqlParameter("salt", request.Pp) })) {
					if (dr.IsFirst()) {
						// With Revalidate set, the reply is only the user Id as a one-element
						// array, and the remaining fields are never read.
						UInt32 uid = dr.GetUInt32(0);
						if (request.Revalidate)
							return Ok<string>(JSON.Serialize<string[]>(new string[] { TFunc.Str(uid) }));
						int len = dr.FieldCount;
						// The array holds three more slots than the row has columns: index 0 is
						// overwritten by a derived number, 1 to len-1 hold the columns, len holds
						// the lookup, len+1 the settings text, and len+2 the database name.
						string[] result = new string[len + 3];
						// The number is derived from the Id: uid 1 gives n = 1000, and 1000*1000/3
						// is about 333333.33, which TFunc.Str formats.
						double n = (double)uid * 500 + 500;
						result[0] = TFunc.Str(n * n / 3);

						for (int i = 1; i < len; i++)
							result[i] = TSqlMy.GetString(dr, i);

						if (request.Revalidate) {
							string[] v = new string[] { TFunc.Str(uid) };
							return Ok<string>(Jil.JSON.Serialize<string[]>(v));
						} else {
							// Looks up Destination in the database's isto table for the row whose
							// TableName and Id match this user.
							string url = TSqlMy.SqlLookup(conn, "`" + TApp.Database + "`.isto", "Destination", "TableName", request.TableName, "Id", uid);
							result[len] = TFunc.Str(url);
							result[len + 2] = TFunc.Str(TApp.Database);
							string realemail = request.AppSettings;
							// AppSettings is split on newlines and joined again with no separator,
							// so "a\nb" becomes "ab"; if that text trims to nothing, an empty
							// string is stored.
							string[] arr = realemail.Split(new char[] { '\n' });
							string realityemail = string.Empty;
							for (int i = 0; i < arr.Length; i++)
								realityemail = realityemail + arr[i] + "";
							result[len + 1] = TFunc.Trim(realityemail) == string.Empty ? string.Empty : realityemail;

							return Ok<string>(Jil.JSON.Serialize<string[]>(result));
						}
					}
					return Ok<object>(null);
				}
			} catch (Exception e) {
				return e.Result();
			}
		}

		[HttpPost]
		public async Task<IHttpActionResult> SearchOnField() {
			try {
				RequestSearchId request = await TWebUtil.RequestJson<RequestSearchId>(Request);

				// The length of the escaped Sql chooses the layout: 0 builds a full SELECT from
				// OtherFields, TableName and Cond, 1 builds a fragment from TableName and Cond
				// alone, and anything longer keeps the text and appends to it.
				string sql = TFunc.QuoteEscape(request.Sql);
				int pp = TFunc.Len(sql);
				switch (pp) {
					case 0:
						sql = "SELECT Id," + request.OtherFields + ",CONCAT(" + TConnection.Quote(request.TableName) + ",Id AS DataCode," + request.Cond;
						break;
					case 1:
						sql = "" + TConnection.Quote(request.TableName) + ",Id AS DataCode," + request.Cond;
						break;
					default:
						// When the text starts with a backslash, its second character goes in
						// front of the appended Id column; otherwise nothing is added, so "\\x..."
						// adds "x" before Id.
						string wh = (TFunc.CharAt(sql, 0) != '\\') ? string.Empty : TFunc.CharAt(sql, 1).ToString() + "";
						sql += "," + wh + "Id,CONCAT(" + request.Cond;
						break;
				}

				// The "id" parameter always goes last: it becomes a new one-item array, or the
				// caller's array grows by one slot and the new last slot is filled.
				if (request.Pars == null)
					request.Pars = new MySqlParameter[] { TSqlMy.MySqlPar("id", request.Id) };
				else {
					request.Pars = TFunc.ArrayReSize<MySqlParameter>(request.Pars, request.Pars.Length + 1);
					request.Pars[request.Pars.Length - 1] = TSqlMy.MySqlPar("id", request.Id);
				}

				using (MySqlDataReader dr = TSqlMy.SqlDataReader(conn, sql, request.Pars)) {
					if (dr.IsFirst()) {
						int len = dr.FieldCount;
						string[] result = new string[len];
						// Every column of the first row is turned into text with Convert.ToString,
						// so a DBNull becomes an empty string.
						for (int i = 0; i < len; i++)
							result[i] = Convert.ToString(dr.GetValue(i));

						return Ok<string>(Jil.JSON.Serialize<string[]>(result));
					}
					return Ok<object>(null);
				}
			} catch (Exception e) {
				return e.Result();
			}
		}

		[HttpPost]
		public async Task<IHttpActionResult> SearchOnCode() {
			try {
				RequestSearchCode request = await TWebUtil.RequestJson<RequestSearchCode>(Request);

				// Uses the same length rule as SearchOnField, but the appended pieces carry no Id
				// column, only TableName and Cond.
				string sql = TFunc.QuoteEscape(request.Sql);
				int pp = TFunc.Len(sql);
				switch (pp) {
					case 0:
						sql = "SELECT Id," + request.OtherFields + ",CONCAT(" + TConnection.Quote(request.TableName) + "" + request.Cond;
						break;
					case 1:
						sql = "" + TConnection.Quote(request.TableName) + "" + request.Cond;
						break;
					default:
						string wh = (TFunc.CharAt(sql, 0) != '\\') ? string.Empty : TFunc.CharAt(sql, 1).ToString() + "";
						sql += "," + wh + "" + request.Cond;
						break;
				}

				// Binds the searched Code as "cond" in the last position, so the Cond text is
				// expected to refer to ?cond.
				if (request.Pars == null)
					request.Pars = new MySqlParameter[] { TSqlMy.MySqlPar("cond", request.Code) };
				else {
					request.Pars = TFunc.ArrayReSize<MySqlParameter>(request.Pars, request.Pars.Length + 1);
					request.Pars[request.Pars.Length - 1] = TSqlMy.MySqlPar("cond", request.Code);
				}

				using (MySqlDataReader dr = TSqlMy.SqlDataReader(conn, sql, request.Pars)) {
					if (dr.IsFirst()) {
						int len = dr.FieldCount;
						string[] result = new string[len];
						for (int i = 0; i < len; i++)
							result[i] = Convert.ToString(dr.GetValue(i));

						return Ok<string>(Jil.JSON.Serialize<string[]>(result));
					}
					// No matching row gives a null body; a row gives all its columns as a
					// serialized string array.
					return Ok<object>(null);
				}
			} catch (Exception e) {
				return e.Result();
			}
		}

	}
}
