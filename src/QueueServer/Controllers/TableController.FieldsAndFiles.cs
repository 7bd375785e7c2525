/*
 * Reads single fields or rows by Id, checks whether a row exists, inserts a named row when it is
 * absent, runs client-supplied non-query SQL with typed parameters, and moves files in and out of
 * the upload folder. Each action reads its request from the JSON body through TWebUtil.RequestJson
 * and works through the shared connection conn. On failure most actions return e.Result(). Upload
 * instead records the error with conn.CommitError under the client's ExAftrInfo key, so that
 * SelectError can hand it back later.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Http;
using Jil;
using MySql.Data.MySqlClient;
using QueueServer.Models;
using TLibs;
using TWebApi;
using static QueueServer.Program;

namespace QueueServer.Controllers
{
	public partial class TableController : ApiController
	{
		#region -- Function --

		#region -- GetField --

		[HttpPost]
		public async Task<IHttpActionResult> GetField()
		{
			try
			{
				#region Paramètre

				RequestFieldFromId req = await TWebUtil.RequestJson<RequestFieldFromId>(Request);

				#endregion

				// The column and table names from the request become part of the SQL text, and
				// only the Id is bound as a parameter.
				object value = conn.ExecScalar(
					"SELECT " +
					req.Field +
					" FROM " +
					req.TableName +
					" WHERE Id=?Id",
					TConnection.Par("?Id", MySqlDbType.UInt32, req.Id));

				// A null scalar is sent back as an empty string, never as JSON null.
				return TWebUtil.OkJson(value == null ? String.Empty : value.ToString());
			}
			catch (Exception e)
			{
				return e.Result();
			}
		}

		#endregion

		#region -- GetFields --

		[HttpPost]
		public async Task<IHttpActionResult> GetFields()
		{
			try
			{
				#region Paramètre

				RequestFieldsFromId req = await TWebUtil.RequestJson<RequestFieldsFromId>(Request);

				MySqlParameter param = TConnection.Par("?Id", MySqlDbType.UInt32, req.Id);

				#endregion

				// Stays empty when no row is read, so the client receives an empty array rather
				// than an error.
				string[] result = new string[0];

				using (MySqlDataReader dr = conn.ExecReader(
					"SELECT " +
						req.Fields +
					" FROM " +
						req.TableName +
					" WHERE Id=?Id",
					param))
				{
					// Only the first row is read. Fields may name several comma-separated columns,
					// and each one is returned in select order as its string form. A NULL column
					// becomes an empty string, because DBNull's string form is empty.
					if (dr.Read())
					{
						int count = dr.FieldCount;
						result = new string[count];

						for (int i = 0; i < count; ++i)
							result[i] = dr.GetValue(i).ToString();
					}
				}

				return TWebUtil.OkJson(result);
			}
			catch (Exception e)
			{
				return e.Result();
			}
		}

		#endregion

		#region -- RecordExist --

		public async Task<IHttpActionResult> RecordExist()
		{
			try
			{
				#region Paramètre

				RequestIdCheckExist req = await TWebUtil.RequestJson<RequestIdCheckExist>(Request);

				#endregion

				// Cond is placed as the whole WHERE clause. LIMIT 1 stops at the first match, and
				// a non-null Id is reported as 1, otherwise 0.
				return TWebUtil.OkJson(conn.ExecScalar(
					"SELECT Id FROM " +
						req.Table +
					" WHERE " +
						req.Cond +
					" LIMIT 1") != null ? 1 : 0);
			}
			catch (Exception e)
			{
				return e.Result();
			}
		}

		#endregion

		#region -- InsertOrUpdate --

		public async Task<IHttpActionResult> InsertOrUpdate()
		{
			try
			{
				#region Paramètre

				RequestIdName param = await TWebUtil.RequestJson<RequestIdName>(Request);

				var nameParam = TConnection.Par("?Name", MySqlDbType.VarChar, param.Name);

				#endregion

				// An existing row with the same Name wins: its Id is returned and nothing is
				// inserted, so repeated calls with one name leave one row.
				Object id = conn.ExecScalar(
					"SELECT Id FROM " +
						param.TableName +
					" WHERE Name=?Name",
					nameParam);

				if (id != null)
					return Ok(Jil.JSON.Serialize(Convert.ToUInt32(id)));

				// The bar code is built only when AutoCode is set, from the table name and the
				// value getFirstTableName gives for the name.
				string codeBar = param.AutoCode ? CreateCodeEan13(conn, param.TableName, getFirstTableName(param.Name), "") : "";

				long lastId;
				int row;

				if (param.AutoCode)
					conn.ExecNonQuery("INSERT INTO " +
															param.TableName +
														" (Name, CodeBar) " +
													" VALUES" +
														" (?Name, ?CodeBar)",
													out lastId,
													out row,
													TConnection.Par("?CodeBar", MySqlDbType.VarChar, codeBar),
													nameParam);
				else
					conn.ExecNonQuery("INSERT INTO " +
															param.TableName +
														" (Name)" +
													" VALUES" +
														" (?Name)",
													out lastId,
													out row,
													nameParam);

				// The new row's Id is narrowed to uint so it matches the form returned for an
				// existing row.
				return Ok(Jil.JSON.Serialize((uint)lastId));
			}
			catch (Exception e)
			{
				return e.Result();
			}
		}

		#endregion

		#region -- NonQuery --

		[BasicAuthenticationFilter]
		[HttpPost]
		[Route("nonquery")]
		public async Task<IHttpActionResult> NonQuery()
		{
			try
			{
				#region Paramètre

				RequestNonQuery param = await TWebUtil.RequestJson<RequestNonQuery>(Request);

				// Carriage returns become spaces before the text is split or run.
				string sql = param.Sql.Replace('\r', ' ');

				// ExecPar either asks for all Pars or gives how many leading Pars to bind. For
				// example, ExecPar 2 with five Pars binds only the first two.
				int arrayLen = param.ExecPar == (byte)ExecParam.ExecAll ? param.Pars.Length : param.ExecPar;
				MySqlParameter[] collParams = new MySqlParameter[0];

				if (arrayLen > 0)
				{
					collParams = new MySqlParameter[arrayLen];
					for (int i = 0; i < arrayLen; ++i)
					{
						// Type indexes both the MySQL type table and the matching value converter,
						// so the two tables must stay aligned.
						int datatype = param.Pars[i].Type;

						collParams[i] = TConnection.Par(param.Pars[i].Name,
							TWebUtil.SqlDataTypes[datatype],
							TWebUtil.ParamValue[datatype](param.Pars[i].Value));
					}
				}

				#endregion

				#region Multiple Query

				// With Multiple set, each statement ending in ';' runs on its own with the same
				// parameters. The text after the last ';' is kept for the final call below. For
				// example, 'A;B;C' runs A and B here and C afterwards.
				if (param.Multiple != 0)
				{
					for (;;)
					{
						int nextQueryPos = sql.IndexOf(';');

						if (nextQueryPos == -1)
							break;

						conn.ExecNonQuery(sql.Substring(0, nextQueryPos), collParams);

						sql = sql.Substring(nextQueryPos + 1);
					}
				}

				#endregion

				long lastId;
				int row;
				// Only this final statement supplies lastId and row, which the optional ExecAfter
				// handler and the action log then use when their request fields are nonzero.
				conn.ExecNonQuery(sql, out lastId, out row, collParams);

				//Exec After function
				if (0 != param.ExecAfter)
					Program.ExecAfter[param.ExecAfter](conn, param.Pars, param.ExecPar, SqlTranType.NonQuery, (uint)lastId);

				//check action exempted session
				if (0 != param.UserId)
					conn.CommitAction(param.UserId, param.UserType, param.ActForm, (byte)SqlTranType.NonQuery, (0 == lastId ? "" : "Id:" + lastId) + param.ActInfo);

				// Replies with a two-element array: the last insert Id, then the affected row
				// count.
				return Ok(Jil.JSON.Serialize(new long[] { lastId, row }));
			}
			catch (Exception e)
			{
				return e.Result();
			}
		}

		#endregion

		#region -- Upload --

		/// <summary>Saves each uploaded file under the client's own file name, which ExecAfterUpload reads.</summary>
		private class ClientNameProvider : MultipartFormDataStreamProvider
		{
			public ClientNameProvider(string rootPath) : base(rootPath) { }

			public override string GetLocalFileName(HttpContentHeaders headers)
			{
				return Path.GetFileName(headers.ContentDisposition.FileName.Trim('"'));
			}
		}

		public async Task<IHttpActionResult> Upload()
		{
			#region Param

			int exAftrInfo = 0;
			// Files are written into conn.UploadPath under their client file names.
			MultipartFormDataStreamProvider provider = new ClientNameProvider(conn.UploadPath);

			#endregion

			try
			{
				#region Nama File

				if (!Request.Content.IsMimeMultipartContent())
					throw new HttpResponseException(HttpStatusCode.UnsupportedMediaType);

				await Request.Content.ReadAsMultipartAsync(provider);

				// Only the first file is handled, because the break ends the loop after one pass.
				// The form fields choose the ExecAfterUpload handler by ExAftrUpld, and the
				// handler's result is stored through CommitError under ExAftrInfo.
				foreach (MultipartFileData file in provider.FileData)
				{
					var header = provider.FormData;
					exAftrInfo = Convert.ToInt32(header["ExAftrInfo"]);

					int exAftrUpld = Convert.ToInt32(header["ExAftrUpld"]);

					conn.CommitError(exAftrInfo, Program.ExecAfterUpload[exAftrUpld](conn, file.LocalFileName, header));

					break;
				}

				#endregion

				return Ok<object>(null);
			}
			catch (Exception e)
			{
				// The error is recorded only if ExAftrInfo was read before the failure. When
				// TApp.IsDebug is set, the indented stack trace is appended.
				if (0 != exAftrInfo)
					conn.CommitError(exAftrInfo, e.Message + ((e.InnerException == null) ? String.Empty : ("\n" + e.InnerException.Message)) + (TApp.IsDebug ? "\n    " + e.StackTrace.Replace("\n", "\n    ") : String.Empty));

				// The client gets an empty 400 and can read the stored message through SelectError
				// with the same ExAftrInfo.
				return Content(HttpStatusCode.BadRequest, String.Empty);
			}
		}

		#endregion

		#region -- SelectError --

		public async Task<IHttpActionResult> SelectError()
		{
			try
			{
				#region Param

				int exAftrInfo = await TWebUtil.RequestJson<int>(Request);

				string errorStr = String.Empty;

				// When nothing is stored for the key, the reply is an empty JSON string.
				if (!conn.SelectError(exAftrInfo, out errorStr))
					errorStr = String.Empty;

				#endregion

				return Ok(Jil.JSON.Serialize(errorStr));
			}
			catch (Exception e)
			{
				return e.Result();
			}
		}

		#endregion

		#region -- RetrieveFile --

		[HttpPost, Route("retrievefile")]
		public async Task<IHttpActionResult> RetrieveFile()
		{
			try
			{
				RequestRetrieveFile req = await TWebUtil.RequestJson<RequestRetrieveFile>(Request);

				// The path joins folder and name with a backslash and is resolved against the
				// upload folder by InUploadPath. The same relative path is offered as the download
				// file name.
				string path = req.SaveFolder + "\\" + req.FileName;

				// The whole file is read into memory before the response is built.
				byte[] image = File.ReadAllBytes(conn.InUploadPath(path));

				HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK)
				{
					Content = new ByteArrayContent(image)
				};
				result.Content.Headers.ContentType =
					new MediaTypeHeaderValue("application/octet-stream");
				result.Content.Headers.ContentDisposition =
					new ContentDispositionHeaderValue("attachment")
					{
						FileName = path
					};

				return ResponseMessage(result);
			}
			catch (Exception e)
			{
				return e.Result();
			}
		}

		#endregion

		#endregion
	}
}
