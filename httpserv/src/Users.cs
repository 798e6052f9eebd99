/*
 * Loads all accounts from res/users.xml at construction into a sorted list keyed by lower-cased
 * name. getUserByName looks a name up exactly and returns null when it is absent, so callers must
 * lower-case it first, as AuthentService does. Each user element needs name and password
 * attributes. An optional authorizations child may carry an isAdmin attribute and authorization
 * children with name attributes.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace httpserv
{
    public class Users
    {
        SortedList<String, User> userList = new SortedList<String, User>();
        HttpServer serverInstance;
        public Users(HttpServer parent)
        {
            serverInstance = parent;
            XmlTextReader xr = new XmlTextReader(Util.AppPath.getAppPath() + "/res/users.xml");
            // With a null resolver, external DTDs and entities are not fetched.
            xr.XmlResolver = null;
            while (xr.Read())
            {
                if (xr.NodeType == XmlNodeType.Element)
                {
                    switch (xr.Name)  
                    {  
                        case "user":
                            String name = null;
                            String password = null;
                            // The return value is not checked. With no attributes, xr.Name stays
                            // "user" and MoveToNextAttribute returns false, so name stays null and
                            // the element is skipped.
                            xr.MoveToFirstAttribute();
                            do
                            {
                                if (xr.Name == "name")
                                {
                                    name = xr.ReadContentAsString().ToLower();
                                }
                                else if (xr.Name == "password")
                                    password = xr.ReadContentAsString();
                            } while (xr.MoveToNextAttribute());
                            xr.MoveToElement();
                            // A user missing either attribute is skipped without error. The break
                            // leaves the switch, so its authorizations are never read.
                            if (name == null || password == null)
                                break;
                            else
                            {
                                // Names collide after lower-casing, so "Bob" and "bob" throw here.
                                if (userList.ContainsKey(name))
                                    throw new Exception("User name defined more than once : " + name);
                                userList.Add(name, new User(name, password));
                            }
                            // Moves to the first authorizations element below this user, or
                            // returns false when there is none.
                            if (xr.ReadToDescendant("authorizations"))
                            {
                                if (xr.MoveToFirstAttribute())
                                {
                                    // Only the first attribute is examined, so isAdmin counts only
                                    // when it comes first. ReadContentAsBoolean accepts xs:boolean
                                    // forms such as "true" or "1" and throws on other text.
                                    if (xr.Name == "isAdmin")
                                        if (xr.ReadContentAsBoolean())
                                            userList[name].IsAdmin = true;
                                    xr.MoveToElement();
                                }

                                bool hasAuthorization = xr.ReadToDescendant("authorization");
                                while (hasAuthorization)
                                {
                                    if (xr.MoveToFirstAttribute())
                                    {
                                        // Again, only a first attribute called "name" is read.
                                        // Authorization elements without it are skipped.
                                        if (xr.Name == "name")
                                            userList[name].addAuthorization(xr.ReadContentAsString());
                                        xr.MoveToElement();
                                    }
                                    // Advances to the next authorization element at the same
                                    // level, ending the loop when none remain.
                                    hasAuthorization = xr.ReadToNextSibling("authorization");
                                }
                            }
                            break;
                    }
                }
            }
            xr.Close();
        }

        public User getUserByName(String name)
        {
            if (!userList.ContainsKey(name))
                return null;
            return userList[name];
        }

    }
}
