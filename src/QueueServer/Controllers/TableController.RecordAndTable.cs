using Jil;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using QueueServer.Models;
using TLibs;
using TWebApi;

namespace QueueServer.Controllers
{
	public partial class TableController : ApiController
	{
		// Создание записи. Требует авторизации.
		[BasicAuthenticationFilter]
		public async Task<IHttpActionResult> RecordCreate()
		{
			try {
				var x = await TWebUtil.RequestJson<RequestNewRecord>(Request);
				if (x.UniqIndex != 0) // Запрос на проверку дублирования перед вставкой записи. Чтобы не было двойного нажатия на кнопку "Сохранить".
				{
					var index = x.UniqIndex; // Битовая маска (yyy111). В каких полях искать дубликаты. y - индекс параметра в массиве Pars.
					do {
						int key = index % 8; // 8 - по количеству параметров в битовой маске.
						index /= 8;
						int type = x.Pars[key].Type;
						string val = x.Pars[key].Value;
						if (!TWebUtil.ParamEmpty[type] (val)) {  // Если искомый реквизит не пустой.
							if (conn.ExecSqlScalar (
								$"select max(Id) from {TConnection.Quote(x.TableName)} where {TConnection.Quote(x.Pars[key].Name)}=@v and {x.UniqCond}", // Ищем запись с таким же значением в реквизите.
								TParam.Create ("@v", TWebUtil.SqlDataTypes[type], TWebUtil.ParamValue[type] (val))
							) != null) // Есть такая строка с таким же значением в реквизите.
								return Ok ($"Duplicate.{x.Pars[key].Name}.{val}");
						}
					} while (index != 0);
				}

				// Параметры для вставки в таблицу.
				int ep = x.ExecPar == (byte)ExecParam.ExecAll ? x.Pars.Length : x.ExecPar; // Если 255, то берется все параметры, иначе то количество, что прилетело.
				TParam.SetArray (x.Pars, ep, 1, 0, out MySqlParameter[] pars, out StringBuilder row1, out StringBuilder row2);
				var sb = new StringBuilder ("insert into ").Append (TConnection.Quote(x.TableName));
				sb.Append (" (ActiveFlag,");
				sb.Append (row1);
				sb.Append (",LastChangeDate,LastChangeTime,ChangeUserId) values(1,");
				sb.Append (row2);
				sb.Append (",curdate(),now(),@uid); select last_insert_id();");
				conn.ExecSqlScalar (sb.ToString (), out long newId, out int _, pars);
				if (x.ExecAfter != 0) // Если есть запрос на выполнение функции в случае удачной вставки записи (по категориям отчетов).
					Program.ExecAfter[x.ExecAfter] (conn, x.Pars, x.ExecPar, SqlTranType.Update, (uint)newId);

				conn.ExecSql ("insert into action_history (UserId,UserType,FormId,ActionId,ActionInfo) values(@uid,@ut,@fid,@aid,concat('Создана запись Id=',cast(@id as char),'. ',@inf))", x.UserId, x.UserType, x.ActForm, (byte)ActType.Create, newId, x.ActInfo);

				return Ok (JSON.Serialize(newId));
			} catch (Exception ex) { return ex.Result(); }
		}

		// Редактирование записи. Требует авторизации.
		[BasicAuthenticationFilter]
		public async Task<IHttpActionResult> RecordUpdate()
		{
			try {
				var x = await TWebUtil.RequestJson<RequestUpdateRecord>(Request);
				if (x.UniqIndex != 0) // Запрос на проверку дублирования перед обновлением записи. Чтобы не было двойного нажатия на кнопку "Сохранить".
				{
					var index = x.UniqIndex; // Битовая маска (yyy111). В каких полях искать дубликаты. y - индекс параметра в массиве Pars.
					do {
						int key = index % 8; // 8 - по количеству параметров в битовой маске.
						index /= 8;
						int type = x.Pars[key].Type;
						string val = x.Pars[key].Value;
						if (!TWebUtil.ParamEmpty[type] (val)) { // Если искомый реквизит не пустой.
							if (conn.ExecSqlScalar (
								$"select max(Id) from {TConnection.Quote(x.TableName)} where {TConnection.Quote(x.Pars[key].Name)}=@v and {x.UniqCond}", // Ищем запись с таким же значением в реквизите.
								TParam.Create ("@v", TWebUtil.SqlDataTypes[type], TWebUtil.ParamValue[type] (val)),
								TParam.Create ("@id", MySqlDbType.Int64, x.Id)
							) != null) // Есть такая строка с таким же значением в реквизите.
								return Ok ($"Duplicate.{x.Pars[key].Name}.{val}");
						}
					} while (index != 0);
				}
				// Параметры для вставки в таблицу.
				int ep = x.ExecPar == (byte)ExecParam.ExecAll ? x.Pars.Length : x.ExecPar; // Если 255, то берется все параметры, иначе то количество, что прилетело.
				TParam.SetArray (x.Pars, ep, 1, 0, out MySqlParameter[] pars, out StringBuilder sb);
				sb.Insert (0, " set LastChangeDate=curdate(),LastChangeTime=now(),ChangeUserId=@upar,");
				sb.Insert (0, TConnection.Quote(x.TableName));
				sb.Insert (0, "update ");
				sb.Append (" where ");
				sb.Append (x.Field == null ? "Id" : TConnection.Quote(x.Field));
				sb.Append ('=');
				sb.Append (x.Id);
				if (x.Cond != null)
					sb.Append (x.Cond);
				conn.ExecSqlScalar (sb.ToString (), out long _, out int count, pars);
				if (x.ExecAfter != 0) // Если есть запрос на выполнение функции в случае удачной вставки записи (по категориям отчетов).
					Program.ExecAfter[x.ExecAfter] (conn, x.Pars, x.ExecPar, SqlTranType.Update, x.Id);

				conn.ExecSql ("insert into action_history (UserId,UserType,FormId,ActionId,ActionInfo) values(@uid,@ut,@fid,@aid,concat('Изменен реквизит Id=',cast(@id as char),'. ',@inf))", x.UserId, x.UserType, x.ActForm, (byte)ActType.Update, x.Id, x.ActInfo);

				return Ok (JSON.Serialize(count));
			} catch (Exception ex) { return ex.Result(); }
		}

		// Смена пароля. Требует авторизации.
		[BasicAuthenticationFilter]
		public async Task<IHttpActionResult> RecordChangePassword()
		{
			try {
				var x = await TWebUtil.RequestJson<RequestChangePassword>(Request);
				if (conn.ExecSql (
					$"update {TConnection.Quote(x.TableName)} set {TConnection.Quote(x.PpField)}=md5(@npp) where Id=@uid and {TConnection.Quote(x.PpField)}=md5(@opp)",
					TParam.Create ("@uid", MySqlDbType.Int64, x.UserId), TParam.Create ("@opp", x.OldPp), TParam.Create ("@npp", x.NewPp)
					) > 0)
					return Ok ();
				else
					return NotFound ();
			} catch (Exception ex) { return ex.Result(); }
		}

		// Поиск записей с LIKE в выбранном реквизите. Может содержать код для генерации отчета. Требует авторизации.
		[BasicAuthenticationFilter]
		public async Task<IHttpActionResult> TableSearchLike()
		{
			try {
				var x = await TWebUtil.RequestJson<RequestSearchLike>(Request);
				string sql = x.Sql.ToUpper ();
				switch (sql.IndexOf ("FROM")) {
					case 0: sql = "select " + x.OtherFields + ",Id from " + TConnection.Quote(x.TableName); break; // Правка сырого запроса: добавлено поле Id.
					case 1: sql = "select Id from " + TConnection.Quote(x.TableName); break; // Правка сырого запроса: добавлено поле Id.
				}
				var ss = x.Value.Split (',');
				string cond;
				if (ss.Length == 1) // По строке поиска.
					cond = ss[0] + "%";
				else
				{
					// по List<string> c условием '%'
					cond = "";
					for (int i = 0; i < ss.Length; i++)
						cond += ss[i] + "%";
				}
				MySqlParameter[] par;
				if (x.Pars == null) par = new[] { TParam.Create ("@v", cond) };
				else
				{
					par = new MySqlParameter[x.Pars.Length + 1];
					Array.Copy (x.Pars, par, x.Pars.Length);
					par[x.Pars.Length] = TParam.Create ("@v", cond);
				}
				var li = new List<string[]> ();
				using (var r = conn.ExecSqlReader (sql + (x.IsWhere == 0 ? $" where {TConnection.Quote(x.Field)} like @v{x.Cond}" : $"{x.Cond} and {TConnection.Quote(x.Field)} like @v") + $" order by {TConnection.Quote(x.Field)} limit 10", par)) {
					if (r != null)
						read (r, li);
				}
				return TWebUtil.OkJson (li);
			} catch (Exception ex) { return ex.Result(); }
		}

		// Поиск записей с LIKE в выбранном реквизите. Не может содержать additionalFields. Требует авторизации.
		[BasicAuthenticationFilter]
		public async Task<IHttpActionResult> TableSearchNext()
		{
			try {
				var x = await TWebUtil.RequestJson<RequestSearchNext>(Request);
				string sql = x.Sql.ToUpper ();
				if (Array.IndexOf (Comparisons, x.Operator) < 0) return BadRequest ("Unknown operator: " + x.Operator);
				string desc = x.Operator == ">" ? "" : " desc";
				switch (sql.IndexOf ("FROM")) {
					case 0: sql = "select " + x.OtherFields + ",Id from " + TConnection.Quote(x.TableName) + " where Id" + x.Operator + "@Id and " + x.Cond + " order by Id" + desc + " limit 10"; break; // Правка сырого запроса: добавлено поле Id.
					case 1: sql = "select Id from " + TConnection.Quote(x.TableName) + " where Id" + x.Operator + "@Id and " + x.Cond + " order by Id" + desc + " limit 10"; break; // Правка сырого запроса: добавлено поле Id.
					default:
						string alias = sql[8] == '.' ? sql[7] + "." : string.Empty;
						sql = sql + " where " + alias + "Id" + x.Operator + "@Id and " + x.Cond + " order by " + alias + "Id" + desc + " limit 10";
						break;
				}
				MySqlParameter[] par;
				if (x.Pars == null) par = new[] { TParam.Create ("Id", x.Code) };
				else
				{
					par = new MySqlParameter[x.Pars.Length + 1];
					Array.Copy (x.Pars, par, x.Pars.Length);
					par[x.Pars.Length] = TParam.Create ("Id", x.Code);
				}
				using (var r = conn.ExecSqlReader (sql, par)) {
					if (r != null) {
						int le = r.FieldCount;
						var ls = new string[le];
						for (int i = 0; i < le; i += 1)
							ls[i] = r[i].ToString ();
						return Ok (Jil.JSON.Serialize(ls));
					}
				}
				return NotFound ();
			} catch (Exception ex) { return ex.Result(); }
		}

		// Отдает найденные записи. Требует авторизации.
		[BasicAuthenticationFilter]
		public async Task<IHttpActionResult> TableSearch()
		{
			try {
				var x = await TWebUtil.RequestJson<RequestSearch>(Request);
				string sql = x.Sql.ToUpper ();
				switch (sql.IndexOf ("FROM")) {
					case 0: sql = "select " + x.OtherFields + "," + TConnection.Quote(x.TableName) + ".`Id` from " + TConnection.Quote(x.TableName); break; // Правка сырого запроса: добавлено поле Id.
					case 1: sql = "select " + TConnection.Quote(x.TableName) + ".`Id` from " + TConnection.Quote(x.TableName); break; // Правка сырого запроса: добавлено поле Id.
				}
				if (x.Operator == "<" || x.Operator == ">") x.Operator += '=';
				if (Array.IndexOf (Comparisons, x.Operator) < 0) return BadRequest ("Unknown operator: " + x.Operator);
				MySqlParameter[] par;
				if (x.Pars == null) par = new[] { TParam.Create("@v", x.Value) };
				else
				{
					par = new MySqlParameter[x.Pars.Length + 1];
					Array.Copy (x.Pars, par, x.Pars.Length);
					par[x.Pars.Length] = TParam.Create("@v", x.Value);
				}
				using (var r = conn.ExecSqlReader (
					sql + $"{(x.IsWhere == 0 ? $" where @v{x.Operator}{TConnection.Quote(x.Field)}" : $"{x.Cond}{x.Operator}@v")} limit 1000", par)) {
					if (r != null) {
						int le = r.FieldCount;
						var ls = new string[le];
						for (int i = 0; i < le; i += 1)
							ls[i] = r.GetString (i);
						return Ok (Jil.JSON.Serialize(ls));
					}
				}
				return NotFound ();
			} catch (Exception ex) { return ex.Result(); }
		}

		// Отдает значения запрошенного столбца. Можно задать дополнительные условия. Требует авторизации.
		[BasicAuthenticationFilter]
		public async Task<IHttpActionResult> TableGet()
		{
			try {
				var x = await TWebUtil.RequestJson<RequestGet>(Request);
				var li = new List<string[]> ();
				using (var r = conn.ExecSqlReader($"select {(x.IsWhere == 0 ? TConnection.Quote(x.Field) : x.IsWhere == 1 ? TConnection.Quote(x.Field) + ',' + x.Cond : "Id," + TConnection.Quote(x.Field))} from {TConnection.Quote(x.TableName)}{(x.Cond == null ? "" : $" where {x.Cond}")}")) {
					if (r != null)
						read (r, li);
					return TWebUtil.OkJson (li);
				}
			} catch (Exception ex) { return ex.Result(); }
		}

		// Обновление записи, дату поменять не надо, там триггер. Требует авторизации.
		[BasicAuthenticationFilter]
		public async Task<IHttpActionResult> RecordUpdateField()
		{
			try {
				var x = await TWebUtil.RequestJson<RequestUpdateField>(Request);
				return conn.ExecSql ($"update {TConnection.Quote(x.TableName)} set {TConnection.Quote(x.Field)}=if({TConnection.Quote(x.Field)}>0,{0 - x.columnField},{x.columnField}*-1) where find_in_set(Id, @ids)",
					TParam.Create ("@ids", x.ListId.Replace (" ", ""))) > 0 ? Ok ()
					: NotModified ();
			} catch (Exception ex) { return ex.Result(); }
		}

		// Операторы сравнения, которые можно передать в поиск.
		static readonly string[] Comparisons = { "=", "<>", "!=", "<", "<=", ">", ">=" };

		static void read(MySqlDataReader r, List<string[]> li)
		{
			int k = r.FieldCount, i;
			var row = new string[k];
			for (i = 0; i < k; i++)
				row[i] = r.IsDBNull (i) ? "" : r.IsDateTime (i) ? TWebUtil.ConvertDateTime (r.GetDateTime (i)) : r.GetString (i);
			li.Add (row);
			while (r.Next ())
			{
				row = new string[k];
				for (i = 0; i < k; i++)
					row[i] = r.IsDBNull (i) ? "" : r.IsDateTime (i) ? TWebUtil.ConvertDateTime (r.GetDateTime (i)) : r.GetString (i);
				li.Add (row);
			}
		}
	}
}
