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
  public async Task<IHttpActionResult> RequestTranLink()
  {
    try
    {
      RequestTranExist requestTranExist = await TWebUtil.RequestJson<RequestTranExist>(Request);
      MySqlParameter mySqlParameter = TConnection.Par("Id", MySqlDbType.UInt32, requestTranExist.Id);
      foreach (string text in requestTranExist.TranTables.Split(','))
      {
        string[] array = text.Split(':');
        string field = array.Length == 2 ? requestTranExist.Field : array[2];
        if (conn.QueryScalar("select 1 from `" + array[0].Replace("`", "``") + "` where `" + field.Replace("`", "``") + "` " + requestTranExist.Cond + " `Id` = \x003f", new MySqlParameter[] { mySqlParameter }) != null)
        {
          return this.Ok<string>(JSON.Serialize<string>(array[1], Options.ISO8601IncludeInherited));
        }
      }
      return this.Ok<object>((object)null);
    }
    catch (Exception ex)
    {
      return ex.Result();
    }
  }

  [BasicAuthenticationFilter]
  [HttpPost, Route("queryprogress")]
  public async Task<IHttpActionResult> QueryProgress()
  {
    try
    {
      RequestQueryProgress requestQueryProgress = await TWebUtil.RequestJson<RequestQueryProgress>(Request);
      string strSql = requestQueryProgress.Sql.Replace('"', '`');
      MySqlParameter[] pars = ToParameters(requestQueryProgress.Pars, 0);
      ok_QueryProgress(requestQueryProgress.ProgressId, 0U, 0U);
      MySqlDataReader mySqlDataReader = conn.Query(strSql, pars);
      try
      {
        int fieldCount = mySqlDataReader.FieldCount;
        List<string[]> list = new List<string[]>();
        for (uint num1 = 0U; mySqlDataReader.Read(); num1 += 1U)
        {
          uint num2 = num1 + 1U;
          if (num2 % 128U == 0U)
            notify_QueryProgress(requestQueryProgress.ProgressId, num2);
          string[] strArray = new string[fieldCount];
          int i;
          for (i = 0; i < fieldCount; i += 1)
            strArray[i] = Convert.ToString(mySqlDataReader[i]);
          list.Add(strArray);
        }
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
      string str = requestQuery.Sql.Replace('"', '`');
      string[] strArray1 = str.Split(';');
      MySqlParameter[] pars = ToParameters(requestQuery.Pars, 0);
      List<List<string[]>> lists = new List<List<string[]>>();
      foreach (string sql in strArray1)
      {
        MySqlDataReader mySqlDataReader = conn.Query(sql, pars);
        try
        {
          int fieldCount = mySqlDataReader.FieldCount;
          List<string[]> list = new List<string[]>();
          while (mySqlDataReader.Read())
          {
            string[] strArray2 = new string[fieldCount];
            for (int i = 0; i < fieldCount; i += 1)
            {
              strArray2[i] = Convert.ToString(mySqlDataReader[i]);
            }
            list.Add(strArray2);
          }
          lists.Add(list);
        }
        finally
        {
          if (mySqlDataReader != null)
          {
            mySqlDataReader.Dispose();
          }
        }
      }
      return this.Ok<string>(JSON.Serialize<List<List<string[]>>>(lists, Options.ISO8601IncludeInherited));
    }
    catch (Exception ex)
    {
      return ex.Result();
    }
  }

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
        string[] strArray;
        if (mySqlDataReader.Read())
        {
          strArray = new string[fieldCount];
          for (int i = 0; i < fieldCount; i += 1)
            strArray[i] = Convert.ToString(mySqlDataReader[i]);
        }
        else
          strArray = (new string[0]);
        return this.Ok<string>(JSON.Serialize<string[]>(strArray, Options.ISO8601IncludeInherited));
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
        return this.Ok<string>(JSON.Serialize<List<string>>(list, Options.ISO8601IncludeInherited));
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
      object param_Value = conn.QueryScalar(requestQuery.Sql.Replace('"', '`'), ToParameters(requestQuery.Pars, 0));
      if (param_Value == null)
        return this.Ok<object>((object)null);
      return this.Ok<string>(JSON.Serialize<string>(Convert.ToString(param_Value), Options.ISO8601IncludeInherited));
    }
    catch (Exception ex)
    {
      return ex.Result();
    }
  }

  [HttpPost, Route("idfromfld"), Route("IdFromField")]
  public async Task<IHttpActionResult> IdFromField()
  {
    try
    {
      RequestIdFromField requestIdFromField = await TWebUtil.RequestJson<RequestIdFromField>(Request);
      object param_ = conn.QueryScalar("select `Id` from `" + requestIdFromField.TableName.Replace("`", "``") + "` where `" + requestIdFromField.Field.Replace("`", "``") + "` = \x003f", new MySqlParameter[] { TConnection.Par("value", MySqlDbType.VarChar, requestIdFromField.Value) });
      return TWebUtil.OkJson<uint>(param_ == null ? 0U : Convert.ToUInt32(param_));
    }
    catch (Exception ex)
    {
      return ex.Result();
    }
  }
}
}
