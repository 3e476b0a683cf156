/*
 * Reads and writes several database tables through SqlSugar-mapped entity classes and a generic
 * SqlHelper<T> wrapper, with a new helper created on every call and no state kept between calls.
 * GetWorkOrder looks up a work order for a production line, and AddRecordNew stores a work order
 * keyed by its line number. UpdateAgvNo and UpdateTaskState write the vehicle number and status of
 * a transport task with hand-built SQL, doubling single quotes in caller-supplied values first.
 * Those two static methods log every attempt and any exception through CMMLog, and report the
 * outcome as a bool rather than throwing. The nested classes map table columns, and the two
 * warning tables share creation defaults through BaseModel.
 */
using SqlSugar;
using System;
using Bridedex.obroMex.Model;
using System.Linq.Expressions;
using Bridedex.obroMex.Common;

namespace Bridedex.obroMex.JalbeTix
{
    /// <summary>
    /// Groups the query and update methods with the entity classes they read and write.
    /// </summary>
    public class MoboxHelper
    {
        /// <summary>
        /// Only rows whose line number equals lineNo and whose state is one of the two listed
        /// values match. T_CREATE is passed to Get as a second selector, so which row comes back
        /// when several match depends on how Get uses that selector. When nothing matches, a
        /// message containing lineNo is written to the console and null is returned, so callers
        /// must check for null.
        /// </summary>
        public WorkOrder GetWorkOrder(string lineNo)
        {
            //条件：
            //1)计划线号为呼叫的线号
            //2)工单状态为执行中或已完成
            var item = new SqlHelper<WorkOrder>().Get(a => a.SQL_PLineNo == lineNo && (a.SQL_State == "执行中" || a.SQL_State == "已完成"), b => b.T_CREATE);
            if (item == null) Console.WriteLine("SQLSERVER Error:未获取到当前条件的相关数据！当前查询条件：" + lineNo);
            return item;
        }

        public bool AddNewData(string data)
        {
            new SqlHelper<WorkOrder>().ExecuteSql($"insert into dbo.TN_0004(S_ID,SQL_PLineNo) Values('{Guid.NewGuid()}','33333')", true);
            return false;
        }

        /// <summary>
        /// Doubles every single quote so the value can sit inside a quoted SQL literal. For
        /// example, A'7 becomes A''7, which SQL Server reads back as A'7. A null input gives null,
        /// and string interpolation then inserts nothing, so the literal becomes ''.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Sets the vehicle number on the task row whose task number equals taskNo. Returns
        /// whatever ExecuteSql reports, or false if any step throws.
        /// </summary>
        public static bool UpdateAgvNo(string taskNo,string agvNo)
        {
            // The result starts as false, so a failure that is caught below returns false without
            // a separate assignment.
            bool result = false;
            try
            {
                // Both values are logged before the update runs, so the attempt appears in the log
                // even when the statement then fails.
                CMMLog.Info("SQLServer 更新任务车号：任务号：" + taskNo + ",更改车号：" + agvNo);

                // Both values go through EscapeSql before being placed inside the quotes. For
                // example, taskNo T'1 and agvNo 5 produce set CN_N_AGV_NO='5' where
                // CN_S_TASK_NO='T''1'. The vehicle number is stored as a quoted string, which
                // matches the string type of CN_N_AGV_NO in the entity below.
                result = new SqlHelper<SQL_TN_I_TASK_MST>().ExecuteSql($"update dbo.tn_am_task_mst set CN_N_AGV_NO='{EscapeSql(agvNo)}' where CN_S_TASK_NO='{EscapeSql(taskNo)}'", true);
            }
            catch (Exception e)
            {
                // Only the exception message is logged, and the exception is not rethrown, so
                // callers see only the false result.
                CMMLog.Error("SQLServer 更新任务车号异常：" + e.Message);
            }
            // True only when ExecuteSql completed without throwing and reported success.
            return result;
        }

        /// <summary>
        /// Translates a numeric stage code into the status text stored on the task row, then writes
        /// it. Only codes 3 to 6 lead to a write. Any other code, including 0 or negative values,
        /// leaves the row untouched and returns false.
        /// </summary>
        public static bool UpdateTaskState(string taskNo,int state)
        {
            bool result = false;
            try
            {
                // An empty string marks a code that has no mapping, and the check before the
                // update relies on that.
                string agvTaskState = ""; //AGV任务状态
                // The four mapped codes follow one pickup-and-drop cycle in order: 3 start pickup,
                // 4 pickup done, 5 start unloading, 6 unloading done. For example, state 4 writes
                // 取货完成.
                switch (state)
                {
                    case 3:
                        agvTaskState = "开始取货";
                        break;
                    case 4:
                        agvTaskState = "取货完成";
                        break;
                    case 5:
                        agvTaskState = "开始卸货";
                        break;
                    case 6:
                        agvTaskState = "卸货完成";
                        break;
                    // Unlisted codes fall through with the empty string, so no update is sent.
                    default:
                        break;
                }

                // This runs before the empty check, so an unmapped code still produces a log line,
                // but with a blank status.
                CMMLog.Info("SQLServer 更新任务状态：任务号：" + taskNo + ",更改状态：" + agvTaskState);
                // The status text is not passed through EscapeSql because it can only be one of
                // the four fixed strings above. taskNo is escaped the same way as in UpdateAgvNo.
                if (!string.IsNullOrEmpty(agvTaskState))
                    result = new SqlHelper<SQL_TN_I_TASK_MST>().ExecuteSql($"update dbo.tn_am_task_mst set CN_S_STATUS='{agvTaskState}' where CN_S_TASK_NO='{EscapeSql(taskNo)}'", true);
            }
            catch (Exception e)
            {
                CMMLog.Error("SQLServer 更新任务状态异常：" + e.Message);
            }
            return result;
        }

        public bool DelData(string orderno)
        {
            new SqlHelper<WorkOrder>().ExecuteSql("delete dbo.TN_0004 where SQL_PLineNo='2222222'", true);
            return false;
        }

        /// <summary>
        /// 插入移行记录表 如果存在则更新
        /// </summary>
        /// <param name="record"></param>
        public static void AddRecordNew(WorkOrder record)
        {
            // One helper instance serves both the lookup and the writes below.
            SqlHelper<WorkOrder> sqlHelper = new SqlHelper<WorkOrder>();
            // Existence is decided by line number alone, so each line is meant to keep a single
            // work order row in TN_0004.
            var queryRes = sqlHelper.Get(a => a.SQL_PLineNo == record.SQL_PLineNo);
            // When a row already exists for the line, Deleteable is called with the same
            // line-number condition before the insert. Both branches end by inserting the record
            // passed in.
            if (queryRes!=null)
            {
                //如果存在则先删除
                sqlHelper.Deleteable(a => a.SQL_PLineNo == record.SQL_PLineNo);
                sqlHelper.Insert( record);
            }
            else
            { 
                sqlHelper.Insert(record);
            }
        }

        #region 3楼工单表 TN_0004

        /// <summary>
        /// Entity for TN_0004, the table GetWorkOrder reads and AddRecordNew writes. Every string
        /// column defaults to an empty string and every date to DateTime.MinValue, so a new
        /// instance never carries null in these properties.
        /// </summary>
        [SqlSugar.SugarTable("dbo.TN_0004")]
        public class WorkOrder
        {
            /// <summary>
            /// 自动生成的系统ID
            /// </summary>
            public string S_ID { get; set; } = "";

            /// <summary>
            /// 数据状态
            /// </summary>
            public string S_STATE { get; set; } = "";

            /// <summary>
            /// 创建者账号
            /// </summary>
            public string S_CREATOR_ID { get; set; } = "";

            /// <summary>
            /// 创建者姓名
            /// </summary>
            public string S_CREATOR_NAME { get; set; } = "";

            /// <summary>
            /// 创建时间
            /// </summary>
            public DateTime T_CREATE { get; set; } = DateTime.MinValue;

            /// <summary>
            /// 创建者部门编码
            /// </summary>
            public string S_DEPART_ID { get; set; } = "";

            /// <summary>
            /// 创建者部门名称
            /// </summary>
            public string S_DEPART_NAME { get; set; } = "";

            /// <summary>
            /// 修改者账号
            /// </summary>
            public string S_MODIFIER_ID { get; set; } = "";

            /// <summary>
            /// 修改者姓名
            /// </summary>
            public string S_MODIFIER_NAME { get; set; } = "";

            /// <summary>
            /// 修改时间
            /// </summary>
            public DateTime T_MODIFY { get; set; } = DateTime.MinValue;

            /// <summary>
            /// 创建方式
            /// </summary>
            public int N_CREATEMETHOD { get; set; } = 0;

            /// <summary>
            /// 创建来源对象
            /// </summary>
            public string G_SOURCE_OBJ { get; set; } = "";

            /// <summary>
            /// The SQL_ columns are all stored as strings, including counts and the planned end.
            /// GetWorkOrder filters on SQL_PLineNo and SQL_State, and AddRecordNew matches existing
            /// rows on SQL_PLineNo.
            /// </summary>
            public string SQL_WorkNo { get; set; } = "";
            public string SQL_PLineNo { get; set; } = "";
            public string SQL_UsingNo { get; set; } = "";
            public string SQL_ORDER_TYPE { get; set; } = "";
            public string SQL_State { get; set; } = "";
            public string SQL_BatchNo { get; set; } = "";
            public string SQL_ItemCode { get; set; } = "";
            public string SQL_ItemName { get; set; } = "";
            public string SQL_Total { get; set; } = "";
            public string SQL_Area { get; set; } = "";
            public string SQL_PCNumber { get; set; } = "";
            public string SQL_Current { get; set; } = "";
            public string SQL_Modify { get; set; } = "";
            public string SQL_PLAN_END { get; set; } = "";
            public string SQL_LinkLineNO { get; set; } = "";
            public string SQL_PaperBox { get; set; } = "";
        }
        /// <summary>
        /// Maps to the transport task table that UpdateAgvNo and UpdateTaskState write to. Rows
        /// are matched by task number.
        /// </summary>
        [SqlSugar.SugarTable("dbo.tn_am_task_mst")]
        public class SQL_TN_I_TASK_MST
        {
            /// <summary>
            /// 批量ID
            /// </summary>
            public string CN_S_BATCH_NO { get; set; }
            /// <summary>
            /// 指示ID
            /// </summary>
            public int CN_S_ORDER_NO { get; set; }
            /// <summary>
            /// 任务ID
            /// </summary>
            public string CN_S_TASK_NO { get; set; }
            /// <summary>
            /// 来源系统
            /// </summary>
            public string CN_S_SOURCE_SYS { get; set; }
            /// <summary>
            /// 原始指令ID
            /// </summary>
            public string CN_S_SOURCE_NO { get; set; }
            /// <summary>
            /// 工序
            /// </summary>
            public string CN_S_PROCESS_CODE { get; set; }
            /// <summary>
            /// 任务类型
            /// </summary>
            public string CN_S_TASK_TYPE { get; set; }
            /// <summary>
            /// 起始区域编码
            /// </summary>
            public string CN_S_START_AREA { get; set; }
            /// <summary>
            /// 起始区域名
            /// </summary>
            public string CN_S_START_AREA_NAME { get; set; }
            /// <summary>
            /// 取货位置编码
            /// </summary>
            public string CN_S_START_BIT { get; set; }
            /// <summary>
            /// 取货位置点位
            /// </summary>
            public int CN_N_START_AGVBIT { get; set; }
            /// <summary>
            /// 目标区域编码
            /// </summary>
            public string CN_S_END_AREA { get; set; }
            /// <summary>
            /// 目标区域名
            /// </summary>
            public string CN_S_END_AREA_NAME { get; set; }
            /// <summary>
            /// 放货位置编码
            /// </summary>
            public string CN_S_END_BIT { get; set; }
            /// <summary>
            /// 放货位置点位
            /// </summary>
            public int CN_N_END_AGVBIT { get; set; }
            /// <summary>
            /// 任务状态
            /// </summary>
            public string CN_S_STATUS { get; set; }
            /// <summary>
            /// 前置状态
            /// </summary>
            public string CN_S_BEF_STATUS { get; set; }
            /// <summary>
            /// 前置任务
            /// </summary>
            public string CN_S_BEFORE_NO { get; set; }
            /// <summary>
            /// 后置任务
            /// </summary>
            public string CN_S_AFTER_NO { get; set; }
            /// <summary>
            /// 任务开始时间
            /// </summary>
            public string CN_T_START_WORKING { get; set; }
            /// <summary>
            /// 任务结束时间
            /// </summary>
            public string CN_T_END_WORKING { get; set; }
            /// <summary>
            /// 优先级
            /// </summary>
            public int CN_N_PRIORITY { get; set; }
            /// <summary>
            /// 当前任务步骤
            /// </summary>
            public int CN_N_CUR_STEP { get; set; }
            /// <summary>
            /// 创建人
            /// </summary>
            public string CN_S_CREATOR { get; set; }
            /// <summary>
            /// 创建人名称
            /// </summary>
            public string CN_S_CREATOR_NAME { get; set; }
            /// <summary>
            /// 创建时间
            /// </summary>
            public string CN_T_CREATE { get; set; }
            /// <summary>
            /// 修改人
            /// </summary>
            public string CN_S_MENDER { get; set; }
            /// <summary>
            /// 修改人名称
            /// </summary>
            public string CN_S_MODIFY_NAME { get; set; }
            /// <summary>
            /// 修改时间
            /// </summary>
            public string CN_T_MODIFY { get; set; }
            /// <summary>
            /// AGV任务类型
            /// </summary>
            public string CN_S_TASK_MODEL { get; set; }
            /// <summary>
            /// 备用字段1
            /// </summary>
            public string CN_S_EXT1 { get; set; }
            /// <summary>
            /// 备用字段2
            /// </summary>
            public string CN_S_EXT2 { get; set; }
            /// <summary>
            /// 备用字段3
            /// </summary>
            public string CN_S_EXT3 { get; set; }
            /// <summary>
            /// AGV编号 存放AGV编号写入时应该存成字符串
            /// </summary>
            public string CN_N_AGV_NO { get; set; }
            /// <summary>
            /// 运送信息
            /// </summary>
            public string CN_S_TRANSPORT_INFO { get; set; }
        }

        #endregion
        #region 搬运信息主表 TN_0001
        /// <summary>
        /// Maps TN_0001 with a narrower column set than the task table above. Unlike WorkOrder, no
        /// property has an initializer, so unset strings stay null and unset dates keep their
        /// default value.
        /// </summary>
        [SqlSugar.SugarTable("dbo.TN_0001")]
        public class Mobox_MST_TASK
        {
            /// <summary>
            /// 自动生成的系统ID
            /// </summary>
            public string S_ID { get; set; }

            /// <summary>
            /// 数据状态
            /// </summary>
            public string S_STATE { get; set; }

            /// <summary>
            /// 创建者账号
            /// </summary>
            public string S_CREATOR_ID { get; set; }

            /// <summary>
            /// 创建者姓名
            /// </summary>
            public string S_CREATOR_NAME { get; set; }

            /// <summary>
            /// 创建时间
            /// </summary>
            public DateTime T_CREATE { get; set; }

            /// <summary>
            /// 创建者部门编码
            /// </summary>
            public string S_DEPART_ID { get; set; }

            /// <summary>
            /// 创建者部门名称
            /// </summary>
            public string S_DEPART_NAME { get; set; }

            /// <summary>
            /// 修改者账号
            /// </summary>
            public string S_MODIFIER_ID { get; set; }

            /// <summary>
            /// 修改者姓名
            /// </summary>
            public string S_MODIFIER_NAME { get; set; }

            /// <summary>
            /// 修改时间
            /// </summary>
            public DateTime T_MODIFY { get; set; }

            /// <summary>
            /// 创建方式
            /// </summary>
            public int N_CREATEMETHOD { get; set; }

            /// <summary>
            /// 创建来源对象
            /// </summary>
            public string G_SOURCE_OBJ { get; set; }

            /// <summary>
            /// 批量ID
            /// </summary>
            public string CN_S_BATCH_NO { get; set; }

            /// <summary>
            /// 任务ID
            /// </summary>
            public string CN_S_TASK_NO { get; set; }

            /// <summary>
            /// 来源单号
            /// </summary>
            public string CN_S_SOURCE_NO { get; set; }

            /// <summary>
            /// 取货位置
            /// </summary>
            public string CN_S_START_BIT { get; set; }

            /// <summary>
            /// 放货位置
            /// </summary>
            public string CN_S_END_BIT { get; set; }

            /// <summary>
            /// 任务状态
            /// </summary>
            public string CN_S_STATUS { get; set; }

            /// <summary>
            /// 优先级
            /// </summary>
            public int CN_N_PRIORITY { get; set; }

            /// <summary>
            /// 修改时间
            /// </summary>
            public string CN_T_MODIFY { get; set; }
        }
        #endregion

        #region 二期WCS报警信息表回写
        /// <summary>
        /// 二期报警上传对象
        /// </summary>
        public class BaseModel
        {
            /// <summary>
            /// 系统ID
            /// </summary>
            [SqlSugar.SugarColumn(IsPrimaryKey = true)]
            public string S_ID { get; set; } = System.Guid.NewGuid().ToString("D");
            /// <summary>
            /// 创建人
            /// </summary>
            public string S_CREATOR_ID { get; set; } = "sa";
            /// <summary>
            /// 创建人名称
            /// </summary>
            public string S_CREATOR_NAME { get; set; } = "超级用户";
            /// <summary>
            /// 创建时间
            /// </summary>
            public DateTime T_CREATE { get; set; } = DateTime.Now;
            /// <summary>
            /// 修改时间
            /// </summary>
            public DateTime T_MODIFY { get; set; } = DateTime.Now;
        }

        /// <summary>
        /// 呼叫ABB上传报警信息
        /// </summary>
        [SqlSugar.SugarTable("dbo.TN_0081")]
        public class CallWcsWarningTable: BaseModel
        {
            /// <summary>
            /// 报警流水号
            /// </summary>
            public string requestPK { get; set; }
            /// <summary>
            /// 报警吗
            /// </summary>
            public string errorNO{get;set;}
            /// <summary>
            /// 报警描述
            /// </summary>
            public string errorDes{get;set;}
            /// <summary>
            /// 任务号
            /// </summary>
            public string taskCode{get;set;}
            /// <summary>
            /// 设备号
            /// </summary>
            public string dvcNo{get;set;}
            /// <summary>
            /// 操作者姓名
            /// </summary>
            public string @operator{get;set;}
            /// <summary>
            /// 操作时间
            /// </summary>
            public DateTime operationTime{get;set;}
        }

        /// <summary>
        /// Maps TN_0082. Inheriting BaseModel gives each new instance a fresh GUID primary key, the
        /// creator fields, and creation and modify times taken when the object is constructed, not
        /// when it is saved. reqTime and beginTime are plain strings, so the formats noted on them
        /// are not checked anywhere in this class.
        /// </summary>
        [SqlSugar.SugarTable("dbo.TN_0082")]
        public class WarnCallbackTable : BaseModel
        {
            /// <summary>
            /// 请求编号
            /// </summary>
            public string reqCode { get; set; }
            /// <summary>
            /// 请求时间yyyyMMddHHmmssSSS
            /// </summary>
            public string reqTime { get; set; }
            /// <summary>
            /// 调用方系统代码
            /// </summary>
            public string clientCode { get; set; }
            /// <summary>
            /// 授权码
            /// </summary>
            public string tokenCode { get; set; }
            /// <summary>
            /// 机械手代码
            /// </summary>
            public string robotCode { get; set; }
            /// <summary>
            /// 故障开始时间yyyy-MM-dd HH:mm:ss
            /// </summary>
            public string beginTime { get; set; }
            /// <summary>
            /// 故障内容
            /// </summary>
            public string warnContent { get; set; }
            /// <summary>
            /// 任务号
            /// </summary>
            public string taskCode { get; set; }
        }
        #endregion

    }
}
