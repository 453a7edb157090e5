// BI Studio: the multi-value parameter picker. A parameter with AllowMultiple gets a
// <select multiple> turned into a bootstrap-multiselect dropdown; its value is sent in
// params as an array (the server joins the values with U+0001).
window.BI = window.BI || {};
(function (BI, $) {
    'use strict';
    BI.multiselect = {
        // items [{Value, Label}], selected: array of values
        build: function ($select, items, selected) {
            $select.attr('multiple', 'multiple').html(items.map(function (i) {
                return '<option value="' + BI.esc(i.Value) + '"' + (selected.indexOf(String(i.Value)) >= 0 ? ' selected' : '') + '>' + BI.esc(i.Label) + '</option>';
            }).join(''));
            if ($.fn.multiselect) $select.multiselect({ includeSelectAllOption: true, enableFiltering: items.length > 10, buttonWidth: '220px', nonSelectedText: 'None selected' });
            return $select;
        },
        value: function ($select) { return ($select.val() || []).map(String); }
    };
})(window.BI, jQuery);
