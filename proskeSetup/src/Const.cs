/*
 * Holds the PostgreSQL version range, as decimal bounds, and the names of the environment
 * variables for the Tomcat and PostgreSQL install checks and version limits. Only constants and
 * static strings; there is no behaviour here.
 */
using System;

namespace proskeSetup
{
    class Const
    {
        // 環境変数名
        #region envKey
        // PostgreSQL 版番号（最低1つ。最小・最大でその範囲内であればOK）
        public const decimal PGSQL_MIN_VER = 9.2m;
        public const decimal PGSQL_MAX_VER = 9.3m;

        // 環境変数の名前

        // Tomcat インストール要否
        public static String ENVKEY_TOMCAT_EXIST = "ProskeTomcatExist";

        // Tomcat バージョン番号最小値
        public static String ENVKEY_TOMCAT_MIN_VER = "ProskeTomcatMinVer";

        // PostgreSQL インストール要否
        public static String ENVKEY_PGSQL_EXIST = "ProskePgsqlExist";

        // PostgreSQL バージョン番号最小値
        public static String ENVKEY_PGSQL_MIN_VER = "ProskePgsqlMinVer";

        // PostgreSQL バージョン番号最大値
        public static String ENVKEY_PGSQL_MAX_VER = "ProskePgsqlMaxVer";
        #endregion
    }
}
