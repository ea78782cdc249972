/*
 * Runs SELECT queries over one small staff data set, which the Staff fixture builds once per class
 * and every test shares. Each result is compared with its expected text. Cases cover filters,
 * joins, subqueries, common table expressions, set operations, aggregates, window functions, CASE,
 * CAST, LIKE, BETWEEN, JSON operators and the schema table. A last test checks that a collation
 * used in a filter is named in the EXPLAIN output and applied to the match.
 */
using Xunit;

namespace TalleLin.Tests.Sql;

public sealed class SelectTests : IClassFixture<SelectTests.Staff>
{
    public sealed class Staff : IDisposable
    {
        /// <summary>
        /// Ids follow insert order: 1 ana (it, 100, no boss), 2 bob (it, 80), 3 cid (hr, 70), 4 dan
        /// (hr, 70, boss 3) and 5 eve (ops, NULL salary). All the others have boss 1. Department
        /// fin has no staff, ops has no dept row, and only ana has JSON in info.
        /// </summary>
        internal FileDb Db { get; } = new(
            "CREATE TABLE emp (id INTEGER PRIMARY KEY, name TEXT, dept TEXT, salary INTEGER, boss INTEGER, info TEXT);"
            + "CREATE TABLE dept (code TEXT PRIMARY KEY, title TEXT);"
            + "INSERT INTO emp (name, dept, salary, boss, info) VALUES ('ana', 'it', 100, NULL, '{\"a\":[1,2],\"b\":\"x\"}'),"
            + "('bob', 'it', 80, 1, NULL), ('cid', 'hr', 70, 1, NULL), ('dan', 'hr', 70, 3, NULL), ('eve', 'ops', NULL, 1, NULL);"
            + "INSERT INTO dept VALUES ('it', 'Tech'), ('hr', 'People'), ('fin', 'Money')");

        public void Dispose() => Db.Dispose();
    }

    private readonly FileDb _db;

    public SelectTests(Staff staff) => _db = staff.Db;

    /// <summary>
    /// In the chain query ana is level 0; bob, cid and eve report to 1 at level 1, and dan reports
    /// to cid at level 2, giving 01112. In c(n) the values go 1, 2, 3, then 1 again, which UNION
    /// drops, so the sum is 6. For ana, dan reports to cid and is in hr, not it, so the count is 1.
    /// Both hr salaries are 70, so RANGE treats them as peers and sums 140 for each, while ROWS
    /// gives 70 then 140. Eve's NULL salary ranks 3, dense rank 2.
    /// </summary>
    [Theory]
    [InlineData("SELECT name FROM emp WHERE salary > 70 ORDER BY salary DESC", "ana;bob")]
    [InlineData("SELECT name FROM emp ORDER BY id LIMIT 2 OFFSET 1", "bob;cid")]
    [InlineData("SELECT DISTINCT dept FROM emp ORDER BY dept", "hr;it;ops")]
    [InlineData("SELECT 1 + 2, 'a' || 'b', NULL", "3|ab|NULL")]
    [InlineData("SELECT e.name, d.title FROM emp e INNER JOIN dept d ON d.code = e.dept WHERE e.id > 2 ORDER BY e.id", "cid|People;dan|People")]
    [InlineData("SELECT e.name, d.title FROM emp e LEFT JOIN dept d ON d.code = e.dept WHERE e.id > 3 ORDER BY e.id", "dan|People;eve|NULL")]
    [InlineData("SELECT COUNT(*) FROM emp CROSS JOIN dept", "15")]
    [InlineData("SELECT COUNT(*) FROM emp, dept WHERE emp.dept = dept.code", "4")]
    [InlineData("SELECT (SELECT title FROM dept WHERE code = emp.dept) FROM emp WHERE id IN (1, 5) ORDER BY id", "Tech;NULL")]
    [InlineData("SELECT code FROM dept d WHERE NOT EXISTS (SELECT 1 FROM emp WHERE dept = d.code)", "fin")]
    [InlineData("SELECT code FROM dept WHERE code IN (SELECT dept FROM emp) ORDER BY code", "hr;it")]
    [InlineData("SELECT name FROM emp e WHERE salary = (SELECT MAX(salary) FROM emp WHERE dept = e.dept) ORDER BY id", "ana;cid;dan")]
    [InlineData("SELECT name, (SELECT COUNT(*) FROM emp x WHERE x.boss = e.id AND EXISTS (SELECT 1 FROM emp y WHERE y.boss = x.id AND y.dept <> e.dept)) FROM emp e WHERE id < 3", "ana|1;bob|0")]
    [InlineData("SELECT t.d, t.n FROM (SELECT dept AS d, COUNT(*) AS n FROM emp GROUP BY dept) AS t ORDER BY t.n, t.d", "ops|1;hr|2;it|2")]
    [InlineData("WITH hi AS (SELECT name FROM emp WHERE salary >= 80), b(x) AS (SELECT name FROM hi WHERE name > 'b') SELECT x FROM b", "bob")]
    [InlineData("WITH RECURSIVE chain(id, lvl) AS (SELECT id, 0 FROM emp WHERE boss IS NULL UNION SELECT e.id, c.lvl + 1 FROM emp e JOIN chain c ON e.boss = c.id) SELECT GROUP_CONCAT(lvl, '') FROM chain", "01112")]
    [InlineData("WITH RECURSIVE c(n) AS (SELECT 1 UNION SELECT n % 3 + 1 FROM c) SELECT SUM(n) FROM c", "6")]
    [InlineData("SELECT NULL IN (SELECT code FROM dept WHERE code = 'x'), NULL NOT IN (SELECT code FROM dept WHERE code = 'x'), TYPEOF(1 = 1)", "False|True|BOOLEAN")]
    [InlineData("SELECT dept FROM emp UNION SELECT code FROM dept ORDER BY 1", "fin;hr;it;ops")]
    [InlineData("SELECT COUNT(*) FROM (SELECT dept FROM emp UNION ALL SELECT code FROM dept)", "8")]
    [InlineData("SELECT code FROM dept EXCEPT SELECT dept FROM emp", "fin")]
    [InlineData("SELECT code FROM dept INTERSECT SELECT dept FROM emp ORDER BY code DESC LIMIT 1", "it")]
    [InlineData("SELECT dept, COUNT(*), COUNT(salary), SUM(salary), AVG(salary), MIN(salary), MAX(salary), GROUP_CONCAT(name, ';'), JSON_GROUP_ARRAY(name) FROM emp GROUP BY dept HAVING COUNT(*) > 1 ORDER BY dept",
        "hr|2|2|140|70|70|70|cid;dan|[\"cid\",\"dan\"];it|2|2|180|90|80|100|ana;bob|[\"ana\",\"bob\"]")]
    [InlineData("SELECT (SELECT JSON_GROUP_ARRAY(salary) FROM emp WHERE id > 3), JSON_GROUP_ARRAY(salary) OVER () FROM emp WHERE id > 3", "[70,null]|[70,null];[70,null]|[70,null]")]
    [InlineData("SELECT COUNT(DISTINCT salary), SUM(DISTINCT salary), GROUP_CONCAT(DISTINCT dept), JSON_GROUP_ARRAY(DISTINCT dept) FROM emp", "3|250|it,hr,ops|[\"it\",\"hr\",\"ops\"]")]
    [InlineData("SELECT name, ROW_NUMBER() OVER (PARTITION BY dept ORDER BY id), RANK() OVER (ORDER BY salary DESC), DENSE_RANK() OVER (ORDER BY salary DESC) FROM emp WHERE id > 2 ORDER BY id", "cid|1|1|1;dan|2|1|1;eve|1|3|2")]
    [InlineData("SELECT SUM(salary) OVER (ORDER BY salary RANGE BETWEEN UNBOUNDED PRECEDING AND CURRENT ROW), SUM(salary) OVER (ORDER BY salary ROWS UNBOUNDED PRECEDING) FROM emp WHERE dept = 'hr' ORDER BY id", "140|70;140|140")]
    [InlineData("SELECT LAG(name) OVER (ORDER BY id), LEAD(name, 1, '-') OVER (ORDER BY id), LAST_VALUE(name) OVER (PARTITION BY dept ORDER BY id ROWS BETWEEN CURRENT ROW AND UNBOUNDED FOLLOWING), AVG(salary) OVER (ORDER BY id ROWS BETWEEN 1 PRECEDING AND 1 FOLLOWING) FROM emp WHERE id < 3", "NULL|bob|bob|90;ana|-|bob|90")]
    [InlineData("SELECT CASE WHEN salary >= 100 THEN 'hi' WHEN salary >= 80 THEN 'mid' ELSE 'lo' END, CASE dept WHEN 'it' THEN 1 ELSE 0 END FROM emp WHERE id IN (2, 5) ORDER BY id", "mid|1;lo|0")]
    [InlineData("SELECT CAST('12' AS INTEGER) + 1, CAST(3.7 AS INTEGER), CAST(5 AS TEXT) || 'x', CAST('2.345' AS DECIMAL(5,2)), CAST('abcdef' AS VARCHAR(3))", "13|3|5x|2.35|abc")]
    [InlineData("SELECT 'a_c' LIKE 'a\\_c' ESCAPE '\\', 'abc' LIKE 'a\\_c' ESCAPE '\\', 'abc' NOT LIKE 'b%', 5 BETWEEN 1 AND 10, 5 NOT BETWEEN 1 AND 10", "True|False|True|True|False")]
    [InlineData("SELECT info -> '$.a', info ->> '$.b', info ->> '$.a[1]' FROM emp WHERE id = 1", "[1,2]|x|2")]
    [InlineData("SELECT type, name, tbl_name, root_page > 0 FROM dravonix_schema WHERE type = 'table' ORDER BY name", "table|dept|dept|True;table|emp|emp|True")]
    public void SelectReturnsItsRows(string sql, string expected) => Assert.Equal(expected, _db.Rows(sql));

    [Fact]
    public void ExplainNamesACollationAsSqlWritesIt()
    {
        // The plan text only has to contain the collation clause as written. The query then shows
        // that under ES_CI_AI, 'Ána' matches the stored 'ana'.
        var plan = _db.Rows("EXPLAIN SELECT name FROM emp WHERE name COLLATE ES_CI_AI = 'Ána'");
        Assert.Contains("COLLATE ES_CI_AI", plan);
        Assert.Equal("ana", _db.Rows("SELECT name FROM emp WHERE name COLLATE ES_CI_AI = 'Ána'"));
    }
}
