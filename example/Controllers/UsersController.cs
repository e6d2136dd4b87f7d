/*
 * Exposes User create, read, update, delete and listing as MVC actions, each answering with JSON
 * through Answer. Edit, Delete and Get first load the row by id and return a 404 result when
 * LoadById gives null; Add and Edit report Save's boolean outcome, and Add also returns the Id the
 * user holds after saving.
 */
using System.Web.Mvc;
using EasyFramework.Core;
using EasyFramework.Models;
using Example.Models;

namespace Example.Controllers
{
    /// <summary>
    /// 用户的增删改查，以JSON回答
    /// </summary>
    public class UsersController : BaseController
    {
        public ActionResult Add(User user)
        {
            return Answer(new { saved = user.Save(), user.Id });
        }

        public ActionResult Edit(int id)
        {
            var user = BaseModel.LoadById<User>(id);
            if (user == null) return HttpNotFound("no such user");
            // Only values present in the request overwrite the loaded user, so fields the client
            // omits keep their stored values when Save writes the row back.
            TryUpdateModel(user);
            return Answer(new { saved = user.Save() });
        }

        public ActionResult Delete(int id)
        {
            var user = BaseModel.LoadById<User>(id);
            if (user == null) return HttpNotFound("no such user");
            return Answer(new { deleted = user.Delete() });
        }

        public ActionResult Get(int id)
        {
            var user = BaseModel.LoadById<User>(id);
            if (user == null) return HttpNotFound("no such user");
            return Answer(user);
        }

        /// <summary>
        /// 成年用户按年龄排序，order：0升序，1降序
        /// </summary>
        public ActionResult List(int order = 0)
        {
            return Answer(BaseModel.GetObjects<User>(new QueryCondition("WHERE Age >= 18", "Age", order)));
        }

        public ActionResult Mobile()
        {
            return Answer(new { mobile = IsMobile() });
        }

        private JsonResult Answer(object data)
        {
            // AllowGet is needed because MVC's Json result refuses GET requests by default, and
            // none of these actions is limited to POST.
            return Json(data, JsonRequestBehavior.AllowGet);
        }
    }
}
