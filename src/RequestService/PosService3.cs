/*
 * Dispatches an RPC request by reflection. The class name selects a type in the BLL assembly, and
 * class plus action name select the request model in the model assembly. The JSON body is
 * deserialized into Request<T>, and the named generic method is invoked on a fresh instance. The
 * returned string becomes the UTF-8 response; any failure becomes a FAILED
 * Response<DefaultResponse> JSON instead of an exception. mAssemblyAssBLL and mAssemblyModel must
 * be set before the first call.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;
using System.Runtime.Serialization.Json;
using PosServer.Model;
using System.Data;
using PosServer.BLL;

namespace RequestService
{
    /// <summary>
    /// 业务方法
    /// </summary>
    public class PosService3
    {
        public static Assembly mAssemblyAssBLL;
        public static Assembly mAssemblyModel;

        public static byte[] WebWorkCall(byte[] inputStream, string className, string actionName,string shopId)
        {
            string jsonStr = string.Empty;
            try
            {
                className = className ?? "";
                actionName = actionName ?? "";

                //BLL
                Type classType = null;
                // Member requests for shops whose configured evmetor_prod_type is one of the two
                // listed values are routed to Member_Yun instead of Member.
                if (className == "Member" && !string.IsNullOrEmpty(shopId))
                {
                    DataTable _cfgDt = ConfigBll.SelectCfg(shopId);
                    if (_cfgDt != null && _cfgDt.Rows.Count > 0 && (_cfgDt.Rows[0]["evmetor_prod_type"].ToString() == "sxposflag10" || _cfgDt.Rows[0]["evmetor_prod_type"].ToString() == "eShopXN6"))
                    {
                        classType = mAssemblyAssBLL.GetType("PosServer.BLL." + "Member_" + "Yun");
                    }
                    else
                    {
                        classType = mAssemblyAssBLL.GetType("PosServer.BLL." + className);
                    }
                }
                else
                {
                    classType = mAssemblyAssBLL.GetType("PosServer.BLL." + className);
                }
                if (classType == null) throw new ApplicationException("请求对象[PosServer.BLL." + className + "]不存在");

                //定义泛型Requst<T>的具体类型
                Type requstGener = null;

                Type typeRequst = mAssemblyModel.GetType("PosServer.Model.Request`1");
                // The model is found by concatenation: className "Order" and actionName "Query"
                // give PosServer.Model.OrderQueryRequest. Without such a type, the body is read as
                // Request<DefaultRequest>.
                Type typeRequstInner = mAssemblyModel.GetType("PosServer.Model." + className + actionName + "Request");
                if (typeRequstInner == null)
                {
                    typeRequstInner = mAssemblyModel.GetType("PosServer.Model.DefaultRequest");
                    requstGener = typeRequst.MakeGenericType(typeRequstInner);
                }
                else
                {
                    requstGener = typeRequst.MakeGenericType(typeRequstInner);
                }

                //InputStream => Object(Json反序列化)
                byte[] bodyBuffer = inputStream;
                jsonStr = System.Text.Encoding.UTF8.GetString(bodyBuffer);

                object request = null;
                using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(jsonStr)))
                {
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(requstGener);
                    request = serializer.ReadObject(ms);
                }

                if (request == null) throw new ApplicationException("ReadObject失败");

                //MethedInfo
                MethodInfo methodInfo = classType.GetMethod(actionName);
                // Because GetMethod looks up by name only, it throws AmbiguousMatchException for
                // overloaded names. The action must be a generic method with one type parameter,
                // bound to the concrete Request<T>, and the class needs a parameterless
                // constructor. A null result makes GetBytes throw. Each of these cases ends in the
                // catch.
                if (methodInfo == null)
                    throw new ApplicationException("请求对象方法[PosServer.BLL." + className + "." + actionName + "]不存在");

                // 调用方法
                string resultJsonStr = methodInfo.MakeGenericMethod(request.GetType()).Invoke(Activator.CreateInstance(classType), new object[] { request }) as string;

                //返回结果
                bodyBuffer = Encoding.UTF8.GetBytes(resultJsonStr);

                return bodyBuffer;
            }
            catch (Exception ex)
            {
                string exceptionMsg = className + "#" + actionName + ":" + ex.Message;
                // Exceptions from the invoked method arrive wrapped in TargetInvocationException,
                // so the inner message is appended to carry the real cause.
                if (ex.InnerException != null)
                    exceptionMsg += ex.InnerException.Message;
                string errorMsg = exceptionMsg;
                if (!string.IsNullOrEmpty(jsonStr)) errorMsg += "JSON=>" + jsonStr;

                //model
                Response<DefaultResponse> resultModel = new Response<DefaultResponse> { Code = Codes.FAILED, Message = "请联系管理员:" + exceptionMsg };

                //Object=>result(json序列化)
                DataContractJsonSerializer resultSerializer = new DataContractJsonSerializer(typeof(Response<DefaultResponse>));
                string resultStr = string.Empty;
                using (MemoryStream ms = new MemoryStream())
                {
                    // Serialized with DataContractJsonSerializer, so a caller gets JSON in the
                    // Response shape even on failure.
                    resultSerializer.WriteObject(ms, resultModel);
                    ms.Flush();
                    resultStr = Encoding.UTF8.GetString(ms.ToArray(), 0, (int)ms.Length);
                }

                return Encoding.UTF8.GetBytes(resultStr);

            }
        }
    } // end class
}
