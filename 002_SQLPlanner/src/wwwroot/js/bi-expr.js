// BI Studio: calculated columns. A widget's chartConfigJson.calcs holds [{name, expr}], where expr
// is arithmetic over the row's columns written in brackets, e.g. [amount] * 1.2 or [a] / ([b] + 1).
// Each calc adds a column to the run result, in the browser, before the widget is drawn.
window.BI = window.BI || {};
(function (BI) {
    'use strict';

    // Compiles one expression to a function of the row; throws on anything but numbers,
    // column references, + - * / % and parentheses.
    function compile(expr, columns) {
        var body = String(expr || '').replace(/\[([^\]]+)\]/g, function (m, name) {
            var i = columns.indexOf(name);
            if (i < 0) throw new Error('Unknown column [' + name + ']');
            return '(+r[' + i + '])';
        });
        if (!/^[\s\d.+\-*/%()r\[\]]*$/.test(body) || /r(?!\[)/.test(body)) throw new Error('Only numbers, [columns] and + - * / % ( ) are allowed.');
        return new Function('r', 'return ' + (body.trim() || 'null') + ';');
    }

    BI.expr = {
        compile: compile,
        // Returns a copy of res with the calculated columns added; an invalid calc yields its error in every cell.
        apply: function (res, calcs) {
            if (!res || !calcs || !calcs.length || res.ErrorMessage) return res;
            var cols = (res.Columns || []).slice(), rows = (res.Rows || []).map(function (r) { return r.slice(); });
            calcs.forEach(function (c) {
                var f, err = null;
                try { f = compile(c.expr, cols); } catch (e) { err = e.message; }
                rows.forEach(function (r) {
                    var v = err;
                    if (!err) { v = f(r); if (typeof v === 'number' && !isFinite(v)) v = null; }
                    r.push(v);
                });
                cols.push(c.name || 'Calc');
            });
            return $.extend({}, res, { Columns: cols, Rows: rows });
        }
    };
})(window.BI);
