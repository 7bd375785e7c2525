/*
 * Controller actions here read a JSON request body, run MySQL queries through the shared conn
 * connection, and send results back as JSON built from strings. The actions that take SQL from the
 * client turn its double quotes into backticks, build parameters from Pars with ToParameters, and
 * copy every cell with Convert.ToString, so each row becomes a string array. Any exception,
 * whether from parsing the body or from a query, becomes the response through ex.Result().
 * QueryProgress also reports progress around its read loop, using the ProgressId from the request.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Http;
using Jil;
using MySql.Data.MySqlClient;
using TLibs;
using TWebApi;

namespace QueueServer.Controllers
{
public partial class TableController : ApiController
{
  /// <summary>
  /// TranTables is a comma-separated list of "table:label" or "table:label:field" entries, checked
  /// in order; the label of the first table with a matching row is returned, otherwise null. For
  /// example, "Orders:ord,Lines:line:OrderId" with Field "CustId" checks Orders.CustId and then
  /// Lines.OrderId.
  /// </summary>
  public async Task<IHttpActionResult> RequestTranLink()
  {
    try
    {
      RequestTranExist requestTranExist = await TWebUtil.RequestJson<RequestTranExist>(Request);
      MySqlParameter id = TConnection.Par("Id", MySqlDbType.UInt32, requestTranExist.Id);
      foreach (string tranTable in requestTranExist.TranTables.Split(','))
      {
        string[] parts = tranTable.Split(':');
        // A two-part entry uses the request's Field, and a longer one uses its own third part. An
        // entry without a colon throws on the index, and the error is answered through
        // ex.Result().
        string field = parts.Length == 2 ? requestTranExist.Field : parts[2];
        // Backticks inside the names are doubled so that each name stays inside its identifier
        // quotes. The Cond text is placed verbatim between the field and `Id` = ?.
        if (conn.QueryScalar("select 1 from `" + parts[0].Replace("`", "``") + "` where `" + field.Replace("`", "``") + "` " + requestTranExist.Cond + " `Id` = ?", new MySqlParameter[] { id }) != null)
        {
          return Ok<string>(JSON.Serialize<string>(parts[1], Options.ISO8601IncludeInherited));
        }
      }
      return Ok<object>(null);
    }
    catch (Exception ex)
    {
      return ex.Result();
    }
  }

  /// <summary>
  /// Reads every row of one query and reports progress under ProgressId while reading.
  /// </summary>
  [BasicAuthenticationFilter]
  [HttpPost, Route("queryprogress")]
  public async Task<IHttpActionResult> QueryProgress()
  {
    try
    {
      RequestQueryProgress requestQueryProgress = await TWebUtil.RequestJson<RequestQueryProgress>(Request);
      string sql = requestQueryProgress.Sql.Replace('"', '`');
      MySqlParameter[] pars = ToParameters(requestQueryProgress.Pars, 0);
      // Progress is reset to zero before the query runs, so a caller polling the ProgressId sees a
      // fresh start.
      ok_QueryProgress(requestQueryProgress.ProgressId, 0U, 0U);
      MySqlDataReader mySqlDataReader = conn.Query(sql, pars);
      try
      {
        int fieldCount = mySqlDataReader.FieldCount;
        List<string[]> list = new List<string[]>();
        for (uint index = 0U; mySqlDataReader.Read(); index += 1U)
        {
          // count is 1-based, so notifications fire at rows 128, 256 and so on. A result with
          // fewer than 128 rows sends none before the final report.
          uint count = index + 1U;
          if (count % 128U == 0U)
            notify_QueryProgress(requestQueryProgress.ProgressId, count);
          string[] row = new string[fieldCount];
          int i;
          for (i = 0; i < fieldCount; i += 1)
            row[i] = Convert.ToString(mySqlDataReader[i]);
          list.Add(row);
        }
        // This final report is sent only after every row has been read; an exception skips it.
        ok_QueryProgress(requestQueryProgress.ProgressId);
        return TWebUtil.OkJson<List<string[]>>(list);
      }
      finally
      {
        if (mySqlDataReader != null)
          mySqlDataReader.Dispose();
      }
    }
    catch (Exception ex)
    {
      return ex.Result();
    }
  }

  [BasicAuthenticationFilter]
  public async Task<IHttpActionResult> RequestQueryTables()
  {
    try
    {
      RequestQuery requestQuery = await TWebUtil.RequestJson<RequestQuery>(Request);
      // Each piece between semicolons is run as its own query with the same parameter array. A
      // trailing semicolon leaves an empty last piece, which is still passed to conn.Query.
      string[] statements = requestQuery.Sql.Replace('"', '`').Split(';');
      MySqlParameter[] pars = ToParameters(requestQuery.Pars, 0);
      List<List<string[]>> tables = new List<List<string[]>>();
      foreach (string sql in statements)
      {
        MySqlDataReader mySqlDataReader = conn.Query(sql, pars);
        try
        {
          int fieldCount = mySqlDataReader.FieldCount;
          List<string[]> list = new List<string[]>();
          while (mySqlDataReader.Read())
          {
            string[] row = new string[fieldCount];
            for (int i = 0; i < fieldCount; i += 1)
            {
              row[i] = Convert.ToString(mySqlDataReader[i]);
            }
            list.Add(row);
          }
          tables.Add(list);
        }
        finally
        {
          if (mySqlDataReader != null)
          {
            mySqlDataReader.Dispose();
          }
        }
      }
      // Tables appear in the same order as their statements.
      return Ok<string>(JSON.Serialize<List<List<string[]>>>(tables, Options.ISO8601IncludeInherited));
    }
    catch (Exception ex)
    {
      return ex.Result();
    }
  }

  /// <summary>
  /// Returns only the first row as a string array, or an empty array when the query yields no rows.
  /// </summary>
  [BasicAuthenticationFilter]
  public async Task<IHttpActionResult> RequestQueryTop()
  {
    try
    {
      RequestQuery requestQuery = await TWebUtil.RequestJson<RequestQuery>(Request);
      MySqlDataReader mySqlDataReader = conn.Query(requestQuery.Sql.Replace('"', '`'), ToParameters(requestQuery.Pars, 0));
      try
      {
        int fieldCount = mySqlDataReader.FieldCount;
        string[] row;
        if (mySqlDataReader.Read())
        {
          row = new string[fieldCount];
          for (int i = 0; i < fieldCount; i += 1)
            row[i] = Convert.ToString(mySqlDataReader[i]);
        }
        else
          row = new string[0];
        return Ok<string>(JSON.Serialize<string[]>(row, Options.ISO8601IncludeInherited));
      }
      finally
      {
        if (mySqlDataReader != null)
          mySqlDataReader.Dispose();
      }
    }
    catch (Exception ex)
    {
      return ex.Result();
    }
  }

  /// <summary>
  /// Returns the first column of every row as a flat list.
  /// </summary>
  [BasicAuthenticationFilter]
  public async Task<IHttpActionResult> RequestQueryTop1()
  {
    try
    {
      RequestQuery requestQuery = await TWebUtil.RequestJson<RequestQuery>(Request);
      MySqlDataReader mySqlDataReader = conn.Query(requestQuery.Sql.Replace('"', '`'), ToParameters(requestQuery.Pars, 0));
      try
      {
        List<string> list = new List<string>();
        while (mySqlDataReader.Read())
          list.Add(Convert.ToString(mySqlDataReader[0]));
        return Ok<string>(JSON.Serialize<List<string>>(list, Options.ISO8601IncludeInherited));
      }
      finally
      {
        if (mySqlDataReader != null)
          mySqlDataReader.Dispose();
      }
    }
    catch (Exception ex)
    {
      return ex.Result();
    }
  }

  [BasicAuthenticationFilter]
  public async Task<IHttpActionResult> RequestQueryScalar()
  {
    try
    {
      RequestQuery requestQuery = await TWebUtil.RequestJson<RequestQuery>(Request);
      object value = conn.QueryScalar(requestQuery.Sql.Replace('"', '`'), ToParameters(requestQuery.Pars, 0));
      // A null from QueryScalar is sent as a null body rather than as a serialized string.
      if (value == null)
        return Ok<object>(null);
      return Ok<string>(JSON.Serialize<string>(Convert.ToString(value), Options.ISO8601IncludeInherited));
    }
    catch (Exception ex)
    {
      return ex.Result();
    }
  }

  /// <summary>
  /// Looks up the Id of a row whose given field equals Value, passed as a VarChar parameter.
  /// </summary>
  [HttpPost, Route("idfromfld"), Route("IdFromField")]
  public async Task<IHttpActionResult> IdFromField()
  {
    try
    {
      RequestIdFromField requestIdFromField = await TWebUtil.RequestJson<RequestIdFromField>(Request);
      object id = conn.QueryScalar("select `Id` from `" + requestIdFromField.TableName.Replace("`", "``") + "` where `" + requestIdFromField.Field.Replace("`", "``") + "` = ?", new MySqlParameter[] { TConnection.Par("value", MySqlDbType.VarChar, requestIdFromField.Value) });
      // 0 stands for no matching row, so a row whose Id is 0 cannot be told apart from a miss.
      return TWebUtil.OkJson<uint>(id == null ? 0U : Convert.ToUInt32(id));
    }
    catch (Exception ex)
    {
      return ex.Result();
    }
  }
}
}
