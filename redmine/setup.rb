# Run by start.sh through "rails runner": readies Redmine for the add-in's tests and example.
Setting.rest_api_enabled = '1'
admin = User.find_by_login('admin')
admin.must_change_passwd = false
admin.save!
project = Project.find_by_identifier('demo') || Project.create!(:name => 'demo', :identifier => 'demo', :enabled_module_names => ['issue_tracking'], :trackers => Tracker.all)
unless project.members.exists?(:user_id => admin.id)
	member = Member.new(:project => project, :principal => admin)
	member.role_ids = [Role.find_by_name('Manager').id]
	member.save!
end
Version.create!(:project => project, :name => '1.0') unless project.versions.exists?(:name => '1.0')
IssueCustomField.create!(:name => 'Effort', :field_format => 'string', :is_for_all => true, :trackers => Tracker.all) unless IssueCustomField.exists?(:name => 'Effort')
puts admin.api_key
