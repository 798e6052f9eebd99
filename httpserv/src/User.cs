/*
 * One account: its name, password, admin flag and a list of authorization names. isPasswordValid
 * uses exact, case-sensitive string equality. hasAuthorization is a case-sensitive list lookup.
 */
using System;
using System.Collections.Generic;

namespace httpserv
{
    public class User
    {
        private String username;
        private String password;

        private bool isAdmin;
        public bool IsAdmin
        {
            get{ 
                return isAdmin;
            }
            set {
                isAdmin = value;
            }
        }

        private List<String> authorizations= new List<String>();

        public User(String username, String password)
        {
            this.username = username;
            this.password = password;
        }

        public void addAuthorization(String authorization)
        {
            // Duplicates are kept. hasAuthorization only asks whether a name is present.
            authorizations.Add(authorization);
        }

        public bool hasAuthorization(String authorization)
        {
            return authorizations.Contains(authorization);
        }

        public bool isPasswordValid(String password)
        {
            return (password == this.password);
        }

    }
}
