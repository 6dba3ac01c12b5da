/*
 * Data shapes for users, sign-in, departments and licences; each response type pairs the status
 * code r with the payload of one call. User serves both display and password changes, carrying
 * pwd, password and newPassword side by side. DepartmentForCreate holds only a name and a phone,
 * far fewer than Department.
 */
using System.Collections.Generic;

namespace backstage.Models.Users
{
    public class User
    {
        public int uid { get; set; }
        public string username { get; set; }
        public string pwd { get; set; }
        public string password { get; set; }
        public string newPassword { get; set; }
        public string name { get; set; }
        public string email { get; set; }
        public int enabled { get; set; }
        /// <summary>
        /// A bool, unlike the int enabled flag beside it.
        /// </summary>
        public bool isAdmin { get; set; }
    }

    public class UserLogin
    {
        public int r { get; set; }
        public string token { get; set; }
        public string m { get; set; }
    }

    public class UserResponse
    {
        public int r { get; set; }
        public int userCount { get; set; }
        public List<User> Users { get; set; }
    }

    public class GetUserResponse
    {
        public int r { get; set; }
        public User user { get; set; }
        /// <summary>
        /// A top-level email kept apart from user.email; the two are separate properties.
        /// </summary>
        public string email { get; set; }
    }

    public class UserAddResponse
    {
        public int r { get; set; }
        public object m { get; set; }
    }

    public class Department
    {
        public int merchant_id { get; set; }
        public string name { get; set; }
        public string name_en { get; set; }
        public string address { get; set; }
        public string country_id { get; set; }
        public string postcode { get; set; }
        public string phone { get; set; }
        public int enabled { get; set; }
    }

    public class DepartmentForCreate
    {
        public string name { get; set; }
        public string phone { get; set; }
    }

    public class DepartmentsResponse
    {
        public int r { get; set; }
        public object m { get; set; }
        public int count { get; set; }
        public List<Department> merchants { get; set; }
        /// <summary>
        /// A single department, next to the merchants list; count is its own number and is not
        /// derived from that list.
        /// </summary>
        public Department merchant { get; set; }
    }

    /// <summary>
    /// Has no properties, so any licence details have nowhere to land; only LicenseResponse.r
    /// carries information.
    /// </summary>
    public class License
    {
    }

    public class LicenseResponse
    {
        public int r { get; set; }
        public License License { get; set; }
    }
}
