/*
 * Exposes each ApiHelper entry point as a POST action at api/WCS/{action}. Web API binds the JSON
 * body to the model parameter and serializes the returned object as the reply, so each action only
 * forwards to ApiHelper and adds no checks of its own.
 */
using System.Web.Http;

namespace Bridedex.obroMex.JalbeTix
{
    /// <summary>
    /// The Web API on port 8801 (route api/{controller}/{action}): one POST action per ApiHelper
    /// entry point, taking its JSON body and answering its result as JSON.
    /// </summary>
    public class WCSController : ApiController
    {
        [HttpPost]
        public ApiHelper.SimpleResult SendTask(ApiHelper.AddTaskModel model)
        {
            // When the body is empty, Web API passes null for model, and ApiHelper receives that
            // null as is.
            return ApiHelper.SendTask(model);
        }

        [HttpPost]
        public ApiHelper.SimpleResult NgTask(ApiHelper.NgTaskModel model)
        {
            return ApiHelper.NgTask(model);
        }

        [HttpPost]
        public ApiHelper.MESData MESTest(ApiHelper.MESSendData model)
        {
            return ApiHelper.MESTest(model);
        }

        [HttpPost]
        public ApiHelper.JsonData Json(ApiHelper.JsonData model)
        {
            return ApiHelper.Json(model);
        }

        [HttpPost]
        public ApiHelper.SimpleResult SecondResult(ApiHelper.secondResultCache model)
        {
            return ApiHelper.SecondResult(model);
        }

        [HttpPost]
        public ApiHelper.SimpleResult CameraInfo(ApiHelper.cameraModel model)
        {
            return ApiHelper.CameraInfo(model);
        }

        /// <summary>
        /// This action returns void, so Web API answers 204 No Content with no body and the caller
        /// gets no result.
        /// </summary>
        [HttpPost]
        public void AGVDeviceReceiveSet(ApiHelper.AgvDeviceStatus model)
        {
            ApiHelper.AGVDeviceReceiveSet(model);
        }
    }
}
